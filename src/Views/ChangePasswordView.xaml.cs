/*
 * Runs a password change page: on button click it validates the three password boxes, asks for
 * confirmation in a dialog, then sends the previous and new passwords through the REST client.
 * When the call returns null, it advances the shared Global.serverIndex through five slots and
 * retries, so each slot is tried once before a connection-failure dialog appears. A non-null reply
 * stores Global.USED_BASE_URL in the registry, and its Result code picks the message dialog. Every
 * message uses a SimpleDialog built on the main window, whose confirm button only hides it.
 */
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;
using Ikev2VPN.Common;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// ChangePasswordView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChangePasswordView : Page
    {
        private MainWindow mainForm;
        /// <summary>
        /// Read once when the page is constructed; the retries call ChangePassword on this same
        /// reference.
        /// </summary>
        private RestService restClient = RestService.Instance;

        /// <summary>
        /// The main window passed here is handed to every SimpleDialog the page creates.
        /// </summary>
        public ChangePasswordView(MainWindow mainForm)
        {
            InitializeComponent();
            this.mainForm = mainForm;
        }
        /// <summary>
        /// Moves Global.serverIndex to the next of the five values 0 to 4, wrapping 4 back to 0;
        /// for example, 2 becomes 3 and 4 becomes 0. It then constructs a RestService and discards
        /// the reference, so any effect comes from that constructor alone.
        /// </summary>
        void initRestService()
        {
            if(Global.serverIndex == 4)
            {
                Global.serverIndex = 0;
            }
            else
            {
                Global.serverIndex += 1;
            }
            new RestService();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // When validation fails, IsValidation has already shown its own dialog, and nothing is
            // sent.
            if(IsValidation())
            {
                SimpleDialog dialog = new SimpleDialog(mainForm);
               
                dialog.Type = SimpleDialog.AlertType.ERROR;
                dialog.BtnConfirmVisible = true;
                dialog.BtnCancelVisible = true;
                dialog.Message = (string)Application.Current.Resources["text_really_new_password_alert"]; 
                // The request is built and sent inside the confirm handler, so cancelling sends
                // nothing.
                dialog.btnConfirm.Click += (s, a) =>
                {
                    dialog.Hide();

                    ChangePasswordRequest request = new ChangePasswordRequest();
                    request.user_new_password = newPassword.Password;
                    request.user_privious_password = previousePassword.Password;
                    ChangePasswordResponse restResult = restClient.ChangePassword(request);
                    //if restResult result is null, recall the other alternative restService urls, once each
                    int retryCnt = 0;
                    // Four retries after the first call cover all five indices: starting at 1, the
                    // first call uses 1 and the retries use 2, 3, 4 and 0. After four null replies
                    // the loop ends with restResult still null.
                    while (restResult == null && retryCnt < 4)
                    {
                        initRestService();
                        restResult = restClient.ChangePassword(request);
                        retryCnt++;
                    }
                    if (restResult == null)
                    {
                        SimpleDialog failDialog = new SimpleDialog(mainForm);
                        failDialog.Message = AiGlobals.L("无法连接服务器，请稍后再试。", "서버에 연결하지 못했습니다. 잠시 후 다시 시도해 주세요.", "The server could not be reached. Please try again later.");
                        failDialog.Type = SimpleDialog.AlertType.ERROR;
                        failDialog.BtnConfirmVisible = true;
                        failDialog.btnConfirm.Click += (e1, e2) => {
                            failDialog.Hide();
                        };
                        failDialog.Show();
                        return;
                    }
                    //save recent host url
                    RegistryTools.SaveSetting(Global.APP_NAME, "API_URL", Global.USED_BASE_URL);
                    // The URL is saved for every non-null reply, whatever its Result. Result
                    // values other than 200, 404, 500 and 600 fall through the switch and show no
                    // dialog.
                    switch (restResult.Result)
                    {
                        case 200:
                            SimpleDialog resultDialog = new SimpleDialog(mainForm);
                            resultDialog.Message = (string)Application.Current.Resources["text_changpassword_success_alert"];
                            resultDialog.Type = SimpleDialog.AlertType.ERROR;
                            resultDialog.BtnConfirmVisible = true;
                            resultDialog.btnConfirm.Click += (e1, e2) => {
                                resultDialog.Hide();
                            };
                            resultDialog.Show();
                            break;
                        // 404 and 500 show the same message resource that validation uses for an
                        // empty box.
                        case 404:
                            SimpleDialog resultDialog1 = new SimpleDialog(mainForm);
                            resultDialog1.Message = (string)Application.Current.Resources["text_empty_password_alert"];
                            resultDialog1.Type = SimpleDialog.AlertType.ERROR;
                            resultDialog1.BtnConfirmVisible = true;
                            resultDialog1.btnConfirm.Click += (e1, e2) => {
                                resultDialog1.Hide();
                            };
                            resultDialog1.Show();
                            break;
                        case 500:
                            SimpleDialog resultDialog2 = new SimpleDialog(mainForm);
                            resultDialog2.Message = (string)Application.Current.Resources["text_empty_password_alert"];
                            resultDialog2.Type = SimpleDialog.AlertType.ERROR;
                            resultDialog2.BtnConfirmVisible = true;
                            resultDialog2.btnConfirm.Click += (e1, e2) => {
                                resultDialog2.Hide();
                            };
                            resultDialog2.Show();
                            break;
                        // 600 shows the message for a wrong previous password.
                        case 600:
                            SimpleDialog resultDialog3 = new SimpleDialog(mainForm);
                            resultDialog3.Message = (string)Application.Current.Resources["text_privious_password_fail_alert"];
                            resultDialog3.Type = SimpleDialog.AlertType.ERROR;
                            resultDialog3.BtnConfirmVisible = true;
                            resultDialog3.btnConfirm.Click += (e1, e2) => {
                                resultDialog3.Hide();
                            };
                            resultDialog3.Show();
                            break;
                    }
                };
                dialog.btnCancel.Click += (s, a) =>
                {
                    dialog.Hide();
                };
                dialog.Show();
                
            }
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first failure, showing one dialog
        /// for it: any empty box, then the new password against isValidPassword, then the new
        /// password against the confirmation. Returns true only when all three checks pass; the
        /// previous password is checked only for being empty.
        /// </summary>
        private bool IsValidation()
        {
            bool result = true;
            if (string.IsNullOrEmpty(this.previousePassword.Password) || string.IsNullOrEmpty(this.newPassword.Password) || string.IsNullOrEmpty(this.confirmPassword.Password))
            {
                result = false;
                SimpleDialog dialog = new SimpleDialog(mainForm);
                dialog.Message = (string)Application.Current.Resources["text_empty_password_alert"];
                dialog.Type = SimpleDialog.AlertType.ERROR;
                dialog.BtnConfirmVisible = true;
                dialog.btnConfirm.Click += (s, a) =>
                {
                    dialog.Hide();
                };
                dialog.Show();
            }
            else if(!isValidPassword(this.newPassword.Password))
            {
                result = false;
                SimpleDialog dialog = new SimpleDialog(mainForm);
                dialog.Message = (string)Application.Current.Resources["text_password_invalid_alert"];
                dialog.Type = SimpleDialog.AlertType.ERROR;
                dialog.BtnConfirmVisible = true;
                dialog.btnConfirm.Click += (s, a) =>
                {
                    dialog.Hide();
                };
                dialog.Show();
            }
            else if (!this.newPassword.Password.Equals(this.confirmPassword.Password))
            {
                result = false;
                SimpleDialog dialog = new SimpleDialog(mainForm);
                dialog.Message = (string)Application.Current.Resources["text_not_equal_password_alert"];
                dialog.Type = SimpleDialog.AlertType.ERROR;
                dialog.BtnConfirmVisible = true;
                dialog.btnConfirm.Click += (s, a) =>
                {
                    dialog.Hide();
                };
                dialog.Show();
            }
            
            return result;
        }

        /// <summary>
        /// The lookaheads require a digit, a lowercase ASCII letter and a non-word character, and
        /// .{8,16} needs at least eight characters. For example, "passw0rd!" matches, while
        /// "password" fails because it has no digit and no symbol. The pattern is not anchored, so
        /// IsMatch succeeds on any matching substring.
        /// </summary>
        public static bool isValidPassword(string password)
        {
            string regex = "((?=.*\\d)(?=.*[a-z])(?=.*[\\W]).{8,16})";
            return Regex.IsMatch(password, regex);
        }
    }
}
