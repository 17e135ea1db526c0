/*
 * Builds the app's windows and first page. Logging in (or auto-login) shows the main window and
 * closes the login window, whose Unloaded handler disposes its view model; logging out closes the
 * main window for real, so its Unloaded handler disposes the hotkey hook, the pipe server and the
 * logout handler, and a new login window takes its place as the application's main window.
 */
using Cynerio.App.Views;
using Eonevpn.Core.Security;
using System.Windows;
using System.Windows.Controls;

namespace Cynerio.App.Navigation
{
    public static class PageFactory
    {
        public static void CreateLoginWindow()
        {
            var oldWindow = Application.Current.MainWindow;

            // "Login" 제목은 App.ActivateExistingInstance 가 찾는 제목과 같아야 한다.
            var loginWindow = new LoginWindow
            {
                Title = "Login"
            };
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            loginWindow.Activate();

            Close(oldWindow);
        }

        public static void CreateMainWindow()
        {
            var loginWindow = Application.Current.MainWindow;

            var mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Activate();

            Close(loginWindow);
        }

        // Window_Closing 은 _isExit 가 아니면 닫기를 취소하고 숨기기만 하므로, 창을 실제로 닫는 동안만 켠다.
        private static void Close(Window window)
        {
            if (window == null)
            {
                return;
            }

            var app = (App)Application.Current;
            app._isExit = true;
            window.Close();
            app._isExit = false;
        }

        // 첫 페이지: 서비스 목록, sub 회원은 로그인 아이디가 곧 서비스 아이디이므로 그 서비스의 상세
        public static UserControl CreateServiceEntry()
        {
            if (SecureSettings.Load().MemberType == "sub")
            {
                return new ServiceDetailView(App.State.CurrentUserId);
            }

            return new ServiceView();
        }
    }
}
