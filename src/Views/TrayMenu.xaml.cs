/*
 * The tray icon's right-click menu: opens the main window or exits the app. It hides itself when
 * it loses focus; App reads and resets _isTrayMenuOpen to toggle it.
 */
using System;
using System.Windows;

namespace Cynerio.App.Views
{
    /// <summary>
    /// TrayMenu.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TrayMenu : Window
    {
        public bool _isTrayMenuOpen = false;

        public TrayMenu()
        {
            InitializeComponent();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            HideMenu();

            var mainWindow = Application.Current.MainWindow;
            if (mainWindow == null) return;

            mainWindow.Show();

            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }

            mainWindow.Activate();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            HideMenu();
            ((App)Application.Current).ExitApp();
        }

        // 포커스를 잃으면 (메뉴 밖 클릭 등) 닫는다.
        private void Window_Deactivated(object sender, EventArgs e)
        {
            HideMenu();
        }

        private void HideMenu()
        {
            Hide();
            _isTrayMenuOpen = false;
        }
    }
}
