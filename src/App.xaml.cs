/*
 * Starts a Windows desktop client as a single, elevated, tray-resident process. A named mutex and
 * a registered window message link launches: a launch with arguments writes them to a file and
 * exits, and a second plain launch asks the running instance to show its window. A first launch
 * that lacks administrator rights relaunches itself through the elevation prompt. Otherwise it
 * creates the tray icon, initializes protected settings, the API host list and the VPN connection,
 * waits for the update check, shows the login window and then deletes leftover files.
 */
using Cynerio.App.Constants;
using Cynerio.App.ViewModels;
using Eonevpn.Core.API;
using Eonevpn.Core.Models;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using CynerioVPN.Helper;
using Cynerio.App.Services;
using Cynerio.App.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using ApiClientOptions = Eonevpn.Core.API.ApiClientOptions;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;




namespace Cynerio.App
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Windows returns the same message ID for the same string in every process, so the second
        /// launch and the running instance agree on the number without sharing it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// This is set once when the class is first used, and both ActivateExistingInstance
        /// (sending) and HandleMessage (receiving) compare against it.
        /// </summary>
        private static readonly int ShowAppMessage
    = RegisterWindowMessage("show_CynerioVPN");

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Lets a lower-integrity process (a plain second launch) post the given message to this
        /// elevated process's windows; the filter is process-wide.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilter(uint message, uint dwFlag);

        private const uint MSGFLT_ADD = 1;

        private const string MAIN_VIEW_NAME = "MainWindow";
        /// <summary>
        /// The static field keeps the mutex referenced for the life of the process, so the name
        /// stays claimed while this instance runs.
        /// </summary>
        private static Mutex? _mutex = null;

        private LoginWindow? _window;
        private Forms.NotifyIcon? _notifyIcon;
        public Forms.NotifyIcon? TrayIcon => _notifyIcon;

        private TrayMenu? _trayMenu;
        public TrayMenu? TrayMenu => _trayMenu;

        /// <summary>
        /// ExitApp sets this just before shutdown; PageFactory sets it only while it closes a window.
        /// </summary>
        public bool _isExit = false;

        public static AppState State { get; } = new();

        protected override async void OnStartup(StartupEventArgs e)
        {

            // This forces software rendering for the whole process and is set before any window
            // exists.
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;

            base.OnStartup(e);

            // The mutex is created before the argument check, so launches that only pass arguments
            // also test it; a false result means another process already holds the name.
            _mutex = new Mutex(true, "CynerioVPN", out bool createdNew);

            // A launch with arguments always writes the file and exits, whether or not another
            // instance is running.
            if (e.Args.Length > 0)
            {
                ProcessArguments(e.Args);
                Shutdown();
                return;
            }

            if (!createdNew)
            {
                ActivateExistingInstance();
                Shutdown();
                return;
            }

            // The elevation check comes after the instance check, so a non-admin second launch
            // only activates the running copy and exits.
            if (!IsRunAsAdministrator())
            {
                // This process lets go of the mutex so that the elevated copy can claim the name,
                // then shuts down whether or not that copy started (a refused prompt is logged).
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                RestartAsAdmin();
                Shutdown();
                return;
            }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The icon file is loaded from the Assets folder next to the executable; any
                // failure is caught and startup continues with no tray icon.
                _notifyIcon = new Forms.NotifyIcon
                {
                    Icon = new Drawing.Icon(Path.Combine(baseDir, "Assets", "Icon.ico")),
                    Visible = true,
                    Text = "펜타VPN",
                };

                _notifyIcon.MouseDown += NotifyIcon_MouseDown;

                // 아이콘 더블클릭하면, 창 다시 표시 / 복원
                _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();

            }
            catch
            {
                Eonevpn.Core.Utils.LogManager.Instance.Log("트레이 생성 오류 발생");
                _notifyIcon = null; // 아이콘 만들다 에러 → null
            }

            // DataProtectionScope.CurrentUser keeps the protected data readable only by the account
            // that saved it.
            SecureSettings.Initialize(new SecureOptions
            {
                BrandName = "CynerioVPN",
                HomeURL = "https://vendor.example",
                AdmURL = "https://adm.vendor.example",
                Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER"),
                Scope = DataProtectionScope.CurrentUser,

                DefaultConnectSelected = "사용 안함",
                DefaultDisConnectSelected = "사용 안함",
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            });
            
            ApiClientOptions.AllowedHosts = new HashSet<string> { "https://adm.vendor.example" };

            Eonevpn.Core.Services.VpnConnection.Initialize("CynerioVPN");

            SettingManager settingManager = new SettingManager("CynerioVPN");
            // This is awaited, so the login window appears only after the update check finishes.
            await settingManager.CheckForUpdatesAsync("Updater", 1);

            // UIPI drops the show message from a plain second launch unless this elevated copy
            // allows it, once and before the login window is shown.
            ChangeWindowMessageFilter((uint)ShowAppMessage, MSGFLT_ADD);

            StartWindow();

            // Cleanup runs only after the login window is shown.
            settingManager.DeleteFiles(AppConstants.InitSettings.DeleteFiles);
            settingManager.DeleteCurrentDirectoryFilesSafe("Keys", true);
        }

        /// <summary>
        /// A right-click toggles the menu: it hides an open menu, or it creates the menu once and
        /// shows it.
        /// </summary>
        private void NotifyIcon_MouseDown(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right)
            {
                return;
            }

            // 트레이 메뉴 열려있으면 닫기
            if (_trayMenu != null && _trayMenu._isTrayMenuOpen)
            {
                _trayMenu.Hide();
                // The open flag is tracked by hand here, so it must be reset for the next
                // right-click to reopen the menu.
                _trayMenu._isTrayMenuOpen = false;
                return;
            }

            // 트레이 메뉴가 닫혀 있을 때
            if (_trayMenu == null)
            {
                _trayMenu = new TrayMenu();
            }

            ShowTrayMenu();
            _trayMenu._isTrayMenuOpen = true;
        }


        private void ShowTrayMenu()
        {
            ScaleParseHelper.getMouseCursorPosition(out System.Drawing.Point cursorPosition);

            // This puts the menu's bottom-right corner at the cursor; with the cursor at
            // (1900,1050) and a 200×300 menu, Left is 1700 and Top is 760.
            _trayMenu!.Left = cursorPosition.X- _trayMenu.Width;
            _trayMenu.Top = cursorPosition.Y - _trayMenu.Height + 10; //10:trayMenu의 테두리 Padding

            _trayMenu.Topmost = true;
            _trayMenu.Show();
            _trayMenu.Activate();
            _trayMenu.Focusable = true;
            _trayMenu.Focus();

        }

        /// <summary>
        /// Nothing happens if no main window has been assigned.
        /// </summary>
        private void ShowMainWindow()
        {
            if (Current.MainWindow == null) return;

            if (!Current.MainWindow.IsVisible)
            {
                Current.MainWindow.Show();
            }


            if (Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Current.MainWindow.WindowState = WindowState.Normal;
            }


            Current.MainWindow.Activate();
        }

        /// <summary>
        /// The VPN is disconnected before the tray icon is hidden and the application shuts down.
        /// </summary>
        internal async void ExitApp()
        {
            var Manager = VpnConnection.Instance;

            if (Manager != null) await Manager.DisconnectAsync();

            _isExit = true;
            if (_notifyIcon != null) _notifyIcon.Visible = false;

            Current.Shutdown();
            return;
        }

        /// <summary>
        /// Windows are found by exact title, "Main" and "Login", and each one found gets the show
        /// message; PostMessage returns without waiting for it to be handled.
        /// </summary>
        private static void ActivateExistingInstance()
        {
            const string windowName = "Main";
            const string windowNameLogin = "Login";

            IntPtr hWnd = FindWindow(null!, windowName);

            if (hWnd != IntPtr.Zero)
            {
                PostMessage(hWnd, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
            }

            IntPtr hWndLogin = FindWindow(null!, windowNameLogin);

            if (hWndLogin != IntPtr.Zero)
            {
                PostMessage(hWndLogin, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
            }

        }

        private bool IsRunAsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The "runas" verb with UseShellExecute shows the elevation prompt; refusing it throws,
        /// which is logged and returns false.
        /// </summary>
        private static bool RestartAsAdmin()
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule!.FileName!,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"[{nameof(AppConstants.Elevate)}] {ex}");
                return false;
            }
        }

        private void StartWindow()
        {
            // The "Login" title must match the title that ActivateExistingInstance searches for.
            _window = new LoginWindow
            {
                Title = "Login"
            };

            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MainWindow = _window;

            _window.Show();

            // Setting Topmost on and then off brings the window to the front and then lets other
            // windows cover it again.
            _window.Topmost = true;
            _window.Activate();
            _window.Topmost = false;

            // The hook is attached only after the login window exists, so show requests arrive
            // through the UI thread's message loop.
            ComponentDispatcher.ThreadPreprocessMessage += HandleMessage;
        }

        private static void ProcessArguments(string[] args)
        {
            const string KeyCommand = "Command.txt";

            try
            {
                // The arguments are joined with single spaces, so their grouping is lost: ["a
                // b","c"] becomes "a b c". The file is overwritten on each launch.
                var group = string.Join(" ", args);
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key", KeyCommand);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, group);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"[{nameof(AppConstants.Args)}][Fail] {ex.Message}");
            }
        }

        /// <summary>
        /// This sees every message on the UI thread and acts only on the registered show message.
        /// </summary>
        private void HandleMessage(ref MSG msg, ref bool handled)
        {
            if (msg.message != ShowAppMessage)
                return;

            // The target is the first loaded window in Windows order, falling back to MainWindow.
            var target = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsLoaded)
                ?? Application.Current.MainWindow;   // 꼭 보이는 창을 넘겨주세요

            if (target == null) return;
            if (target.Visibility != Visibility.Visible)
                target.Visibility = Visibility.Visible;

            if (target.WindowState != WindowState.Normal)
                target.WindowState = WindowState.Normal;

            // Activation uses the first login window while it is open, even when the target found
            // above is a different window.
            if (_window is { IsLoaded: true })
            {
                var wasTop = _window.Topmost;
                _window.Topmost = true;
                _window.Activate();
                _window.Topmost = wasTop;
            }

            // Marking the message handled stops the dispatcher from processing it further.
            handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the icon removes it from the notification area when the app exits.
            _notifyIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
