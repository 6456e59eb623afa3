/*
 * Sign-in screen: it prefills the login from saved settings and checks that both fields are
 * filled. It then calls Api.Login while the form is disabled. On success it stores the token in
 * Api, saves or clears the session and the remember-me settings, and passes the user to
 * MainWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PribeVo.Core;

namespace PribeVo.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
            RememberBox.IsChecked = Settings.Current.RememberMe;
            // The saved login is shown only while remember-me is on; a null LastLogin becomes
            // empty so the Loaded handler can test its length.
            LoginBox.Text = Settings.Current.RememberMe ? Settings.Current.LastLogin ?? "" : "";
            // Focus waits for Loaded; with a prefilled login the cursor goes straight to the
            // password.
            Loaded += (s, e) => { if (LoginBox.Text.Length > 0) PassBox.Focus(); else LoginBox.Focus(); };
        }

        public void SetMessage(string? msg)
        {
            ErrorText.Text = msg ?? "";
            ErrorBox.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetBusy(bool busy)
        {
            SignInBtn.IsEnabled = !busy;
            SignInBtn.Content = busy ? "Signing in..." : "Sign in";
            LoginBox.IsEnabled = PassBox.IsEnabled = !busy;
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            string login = LoginBox.Text.Trim();
            string pass = PassBox.Password;
            if (login.Length == 0 || pass.Length == 0)
            {
                SetMessage("Enter your email and password.");
                return;
            }
            SetMessage(null);
            SetBusy(true);
            // Any earlier token is dropped before the request, so a failed attempt leaves Api
            // without one.
            Api.Token = null;
            var r = await Api.Login(login, pass);
            SetBusy(false);
            // A reply that is Ok but carries no token is treated as a failure too.
            if (!r.Ok || string.IsNullOrEmpty(r.Token))
            {
                SetMessage(r.Message);
                PassBox.Clear();
                PassBox.Focus();
                return;
            }
            Api.Token = r.Token;
            bool remember = RememberBox.IsChecked == true;
            // Without remember-me the stored session is cleared and LastLogin is blanked, so the
            // next start shows an empty form.
            if (remember) Session.Save(r.Token);
            else Session.Clear();
            Settings.Current.RememberMe = remember;
            Settings.Current.LastLogin = remember ? login : "";
            Settings.Current.Save();
            PassBox.Clear();
            MainWindow.Instance!.SignedIn(r.User);
        }

        private void Field_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter in the login field only moves to the password; Enter in any other field wired
            // here submits.
            if (sender == LoginBox) PassBox.Focus();
            else SignIn_Click(sender, e);
        }

        private void Forgot_Click(object sender, RoutedEventArgs e) => Library.OpenUrl("https://talrilio.net/forgot.php");
        private void Register_Click(object sender, RoutedEventArgs e) => Library.OpenUrl("https://talrilio.net/register.php");
        private void Min_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)!.WindowState = WindowState.Minimized;
        private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)!.Close();
    }
}
