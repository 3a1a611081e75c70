/*
 * Logs a user in with a mobile number and an SMS code. Input is checked locally before any request
 * is made. On success it stores the access token, user id and a UserInfo deserialized from
 * user_info, hides itself and raises LoginSuccess. Other controls read userAccessToken from this
 * screen, for example ImageSetPanel when polling. RefreshUserInfo later re-fetches the profile
 * with the stored token.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Security.Policy;
using Rhino;
using System.Windows.Controls.Primitives;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// Public fields are named after the JSON keys so that ToObject can fill them by name.
    /// </summary>
    public class UserInfo
    {
        public string id;
        public string username;
        public string nickname;
        public string remark;
        public string email;
        public string mobile;
        public string gender;
        public string avatar;
        public int status;
        public int credit;
        public int freeze_credit;
        public int reward;
        public int freeze_reward;
        public string my_invite_code;
        public string use_invite_code;
        public string verified_note;
        public bool use_invite_code_status;
    }

    public class LoginSuccessEventArgs : EventArgs
    {
        public LoginSuccessEventArgs(string message)
        {
            Message = message;
        }
        public string Message { get; set; }
    }

    public delegate void LoginSuccessEventHandler(object sender, LoginSuccessEventArgs e);

    /// <summary>
    /// LoginScreen.xaml 的交互逻辑
    /// </summary>
    public partial class LoginScreen : UserControl
    {
        public string userAccessToken;
        public string userId;
        public UserInfo userInfo;

        public LoginScreen()
        {
            InitializeComponent();
        }


        // login success 事件要求hook to parent
        public event LoginSuccessEventHandler LoginSuccess;

        // Invoke the LoginSuccess event
        protected virtual void OnRaiseLoginSuccessEvent(LoginSuccessEventArgs args)
        {
            // The time is appended to the message only when there is at least one subscriber.
            if (LoginSuccess != null)
            {
                args.Message += String.Format(" at {0}", DateTime.Now);
                LoginSuccess(this, args);
            }
        }

        private void Button_Send_Sms_Click(object sender, RoutedEventArgs e)
        {
            // The pattern requires exactly 11 digits: a leading 1, then a digit from 3 to 9, then
            // nine more digits.
            if (Regex.IsMatch(this.textboxMobile.Text, @"^1[3456789]\d{9}$"))
            {
                JObject sendSmsCodeResult = RequestUtils.SendSmsCode(textboxMobile.Text);
                // Counts as sent only if the response is non-null, has a success key and that key
                // is true; anything else shows the failure message.
                if (sendSmsCodeResult != null && sendSmsCodeResult.ContainsKey("success") && sendSmsCodeResult.Value<bool>("success"))
                {
                    MessageBox.Show("短信验证码已发送，请注意查收。");
                } else
                {
                    MessageBox.Show("短信验证码发送失败，请查看出错信息，或联系管理员。");
                }
            }
            else
            {
                MessageBox.Show("请输入合法的手机号。");
            }
        }

        private void buttonGotoPrivacyAgreement_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Common.privacy_agreement_url);
        }

        private void buttonGotoUserAgreement_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Common.user_agreement_url);
        }

        private void buttonLogin_Click(object sender, RoutedEventArgs e)
        {

            // The checks run in order: mobile number, six-digit code, then the agreement box. The
            // first failure shows a message and returns before any network call is made.
            if (!Regex.IsMatch(textboxMobile.Text, @"^1[3456789]\d{9}$"))
            {
                MessageBox.Show("请输入合法的手机号。");
                return;
            }
            if (!Regex.IsMatch(textboxSmsCode.Text, @"^\d{6}$"))
            {
                MessageBox.Show("请输入正确的短信验证码。");
                return;
            }
            // IsChecked is nullable because a CheckBox can be three-state, so null is treated the
            // same as unchecked.
            if (checkboxAgreement.IsChecked == null || checkboxAgreement.IsChecked == false)
            {

                MessageBox.Show("请阅读并同意星岚用户协议和隐私协议。");
                checkboxAgreement.Focus();
                return;
            }

            // Any non-null response counts as success, and access_token, user_id and user_info are
            // expected to be present in it.
            JObject login = RequestUtils.SmsLogin(textboxMobile.Text, textboxSmsCode.Text);
            if (login != null)
            {

                userAccessToken = login.Value<string>("access_token");
                userId = login.Value<string>("user_id");
                userInfo = login.Value<JObject>("user_info").ToObject<UserInfo>();
                // The screen hides before LoginSuccess is raised, so subscribers already see it
                // hidden.
                this.Visibility = Visibility.Hidden;
                OnRaiseLoginSuccessEvent(new LoginSuccessEventArgs("login success"));
            } else
            {
                MessageBox.Show("登录失败，请确认手机号和验证码是否正确。");
            }
        }

        
        public bool RefreshUserInfo()
        {
            // The profile object is mapped directly, not read from a nested user_info as the login
            // response is. On a null response, userInfo keeps its previous value and false is
            // returned.
            JObject userProfile = RequestUtils.GetUserProfile(this.userAccessToken);
            if (userProfile != null)
            {
                this.userInfo = userProfile.ToObject<UserInfo>();
                return true;
            }
            return false;

        }
    }
}
