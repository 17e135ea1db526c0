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
            // "Login" 제목은 App.ActivateExistingInstance 가 찾는 제목과 같아야 한다.
            Replace(new LoginWindow
            {
                Title = "Login"
            });
        }

        public static void CreateMainWindow()
        {
            Replace(new MainWindow());
        }

        // 새 창을 앱의 메인 창으로 띄우고 이전 메인 창은 실제로 닫는다.
        // Window_Closing 은 _isExit 가 아니면 닫기를 취소하고 숨기기만 하므로, 닫는 동안만 켠다.
        private static void Replace(Window window)
        {
            var oldWindow = Application.Current.MainWindow;

            Application.Current.MainWindow = window;
            window.Show();
            window.Activate();

            if (oldWindow == null)
            {
                return;
            }

            var app = (App)Application.Current;
            app._isExit = true;
            oldWindow.Close();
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
