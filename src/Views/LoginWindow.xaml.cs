/*
 * Code-behind for the login window. Once the window is idle it loads saved settings and fills in
 * the user id. If auto-login is on and a stored id exists, it marks the app state as logged in and
 * opens the main window directly. Otherwise the Login button, or Enter in either box, sends the
 * input to the view model. Its signals come back through UiHandler on the dispatcher, which either
 * opens the main window or flags the fields and shows an error panel. Typing clears those marks.
 * Handlers attached in the constructor are detached on Unloaded, which also disposes the view
 * model.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using Eonevpn.Core.Security;
using Eonevpn.Core.UiActions;
using Cynerio.App.Navigation;
using Cynerio.App.ViewModels;

namespace Cynerio.App.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Owned by this window: created in the constructor and disposed in Unloaded.
        /// </summary>
        private readonly LoginViewModel _loginViewModel;

        /// <summary>
        /// Count of outstanding ShowDim(true) requests; the dim layer stays visible while it is
        /// above zero.
        /// </summary>
        private int _dimCount;

        public LoginWindow()
        {
            InitializeComponent();

            _loginViewModel = new LoginViewModel();

            // Signals may arrive off the UI thread, so UiHandler marshals them through the
            // dispatcher.
            _loginViewModel.Ui += UiHandler;
            UserIdBox.TextChanged += Input_TextChanged;
            PasswordBox.PasswordChanged += Input_TextChanged;
            LoginButton.Click += LoginButton_Click;
            SignupLink.Click += SignupLink_Click;

            FindAccountLink.Click += FindAccountLink_Click;
            UserIdBox.KeyDown += LoginView_KeyDown;
            PasswordBox.KeyDown += LoginView_KeyDown;

            Loaded += LoginWindow_Loaded;
            Unloaded += LoginWindow_Unloaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ApplicationIdle runs after higher-priority work such as rendering, so settings and
            // any auto-login come after the window is first drawn.
            Dispatcher.BeginInvoke(new Action(LoadSettings), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void LoginWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes every handler the constructor attached, including Loaded and Unloaded, so a
            // reload of this same instance would not run LoadSettings again.
            _loginViewModel.Ui -= UiHandler;
            UserIdBox.TextChanged -= Input_TextChanged;
            PasswordBox.PasswordChanged -= Input_TextChanged;
            LoginButton.Click -= LoginButton_Click;
            SignupLink.Click -= SignupLink_Click;

            FindAccountLink.Click -= FindAccountLink_Click;
            UserIdBox.KeyDown -= LoginView_KeyDown;
            PasswordBox.KeyDown -= LoginView_KeyDown;

            Loaded -= LoginWindow_Loaded;
            Unloaded -= LoginWindow_Unloaded;

            // After this the window's view model is disposed, so this instance cannot log in
            // again.
            _loginViewModel?.Dispose();

            this.DataContext = null;
        }

        private void LoadSettings()
        {
            var settings = SecureSettings.Load();

            UserIdBox.Text = settings.UserId;
            AutoLoginCheck.IsChecked = settings.IsAutoLogin;
            ApplicationVersion.Content = "ver. " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            try
            {
                // Auto-login needs both the flag and a non-blank stored id; the flag with a blank
                // id leaves the normal form showing.
                if (settings.IsAutoLogin && !string.IsNullOrWhiteSpace(settings.AutoLoginId))
                {
                    AutoLoginCheck.IsChecked = settings.IsAutoLogin;
                    // App state is set before the main window is created.
                    App.State.IsLogin = true;
                    App.State.CurrentUserId = settings.AutoLoginId;
                    PageFactory.CreateMainWindow();
                }

                // Runs on both paths; if window creation throws, focus is skipped and the error is
                // only logged.
                Focus();
            }
            catch (Exception ex)
            {
                Eonevpn.Core.Utils.LogManager.Instance.Log("AutoLogin Failed " + ex.Message);
            }
        }

        private void UiHandler(object sender, UiSignal<LoginEvents, object> s)
         => Dispatcher.Invoke(() =>
         {
             switch (s.Event)
             {
                 // Opens the main window only while this login window is still the application's
                 // main window, which avoids creating a second one.
                 case LoginEvents.LoginSucced:
                     if (Application.Current.MainWindow is LoginWindow)
                     {
                         PageFactory.CreateMainWindow();
                     }

                     break;
                 case LoginEvents.IdEmpty:
                 case LoginEvents.PasswordEmpty:
                     // Both checks run for either event; when both boxes are empty the id box is
                     // checked last and ends up focused.
                     if (PasswordBox.Password.Length == 0)
                     {
                         PasswordBorder.Tag = "Error";
                         PasswordBox.Focus();
                     }

                     if (UserIdBox.Text.Length == 0)
                     {
                         UserIdBorder.Tag = "Error";
                         UserIdBox.Focus();
                     }

                     ErrorMessageBlock.Text = "아이디 / 비밀번호가 일치하지 않습니다.";
                     ErrorPanel.Visibility = Visibility.Visible;
                     break;
                 case LoginEvents.Unauthorized:
                     // A rejected login clears only the password; the id stays for a retry.
                     PasswordBox.Password = string.Empty;
                     PasswordBox.Focus();

                     ErrorMessageBlock.Text = "아이디 / 비밀번호가 일치하지 않습니다.";
                     ErrorPanel.Visibility = Visibility.Visible;
                     break;
                 case LoginEvents.Exception:
                     ErrorMessageBlock.Text = "네트워크 연결이 원활하지 않습니다.";
                     ErrorPanel.Visibility = Visibility.Visible;
                     break;
                 default:
                     break;
             }
         });

        /// <summary>
        /// Serves both TextChanged and PasswordChanged. ClearValue drops the local Tag so each
        /// border falls back to its styled default.
        /// </summary>
        private void Input_TextChanged(object sender, RoutedEventArgs e)
        {
            if (Equals(UserIdBorder.Tag, "Error"))
            {
                UserIdBorder.ClearValue(TagProperty);
            }

            if (Equals(PasswordBorder.Tag, "Error"))
            {
                PasswordBorder.ClearValue(TagProperty);
            }

            if (!string.IsNullOrWhiteSpace(ErrorMessageBlock.Text))
            {
                ErrorMessageBlock.Text = string.Empty;
                ErrorPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string id = UserIdBox.Text.Trim() ?? string.Empty;
            string pw = PasswordBox.Password ?? string.Empty;
            // Both unchecked and indeterminate (null) count as no auto-login.
            bool isAutoLogin = AutoLoginCheck.IsChecked ?? false;

            // This button always passes false as the third argument.
            await _loginViewModel?.Login(id, pw, false, isAutoLogin);
        }

        private void LoginView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in either box goes through the same click path as the mouse; Handled stops
                // further processing of the key.
                LoginButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

                e.Handled = true;
            }
        }

        private void SignupLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://vpn-service.example/signup");
        }

        private void FindAccountLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://vpn-service.example/user/find-id");
        }

        private void MiniMizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the application's main window, which need not be this one.
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow?.Hide();
        }

        public void ShowDim(bool show)
        {
            if (show)
            {
                _dimCount++;
            }
            else
            {
                // Clamped at zero so extra hide calls cannot push the count negative. For example,
                // show, show, hide leaves 1 and the layer visible.
                _dimCount = Math.Max(0, _dimCount - 1);
            }

            DimLayer.Visibility = _dimCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DragPoint(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                Window.GetWindow(this)?.DragMove();
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            // Clears logical focus in this window's scope and keyboard focus, so clicking the
            // background takes focus out of the text boxes.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless the app's exit flag is set, closing is cancelled and the window is hidden, so
            // this instance can be shown again.
            if (!((App)Application.Current)._isExit)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
