/*
 * Shows a sign-in dialog that checks an email and password through a FirebaseAuthClient built from
 * the given or loaded config. A successful login sets DialogResult to true and closes the window,
 * while the close button gives false, so a ShowDialog caller can branch on the result. Errors
 * appear in red in the message label. The forgot-password button sends a reset email and confirms
 * it in green.
 */
using System;
using System.Windows;
using QLDAutoCADPlugin.License;

namespace QLDAutoCADPlugin.UI
{
    public partial class ActivationWindow : System.Windows.Window
    {
        private readonly FirebaseConfig _config;
        private readonly FirebaseAuthClient _client;

        public ActivationWindow(FirebaseConfig config = null)
        {
            _config = config ?? FirebaseConfig.Load();
            _client = new FirebaseAuthClient(_config);
            InitializeComponent();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed but the password is used as typed.
            string email = TxtEmail.Text.Trim();
            string password = TxtPassword.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ShowError("Nhập đầy đủ email và mật khẩu.");
                return;
            }

            // The config is checked only after the fields, so empty input is reported first.
            if (!_config.IsConfigured)
            {
                ShowError("Thiếu hoặc sai file firebase_config.json cạnh DLL của plugin.");
                return;
            }

            // The button is disabled while the request runs so repeated clicks cannot send more
            // logins; the finally block turns it back on after success or failure.
            BtnLogin.IsEnabled = false;
            BtnLogin.Content = "Đang kiểm tra...";
            LblMessage.Text = "";

            try
            {
                await _client.LoginAsync(email, password);
                DialogResult = true;
                Close();
            }
            catch (FirebaseAuthException ex)
            {
                // Messages from the auth client are shown as they are; any other exception is
                // treated as a connection failure and gets a prefix.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                ShowError("Không kết nối được máy chủ: " + ex.Message);
            }
            finally
            {
                BtnLogin.IsEnabled = true;
                BtnLogin.Content = "Đăng nhập";
            }
        }

        private async void BtnForgot_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowError("Nhập email trước khi yêu cầu đặt lại mật khẩu.");
                return;
            }

            try
            {
                await _client.SendPasswordResetAsync(email);
                // The colour is set to green here because an earlier ShowError may have left it
                // red.
                LblMessage.Foreground = System.Windows.Media.Brushes.Green;
                LblMessage.Text = "Đã gửi liên kết đặt lại mật khẩu tới email.";
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string message)
        {
            LblMessage.Foreground = System.Windows.Media.Brushes.IndianRed;
            LblMessage.Text = message;
        }
    }
}
