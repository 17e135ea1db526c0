/*
 * Hosts the app's page area, starting on the service entry page, and swaps pages with a slide
 * transition that also records the current page in the app state. A process-wide input hook is
 * attached once the window source exists and removed on unload. It passes Alt key combinations to
 * the view model while this window is active. A counter lets several dialogs share one dim layer.
 * Close requests hide the window unless the app's exit flag is set, and unloading disposes the
 * hosted page's view model and the window's own.
 */
using Cynerio.App.Navigation;
using Cynerio.App.Services;
using Cynerio.App.ViewModels;
using Cynerio.App.Views.Fragments;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eonevpn.Core.Animations;

namespace Cynerio.App.Views
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created on Loaded rather than in the constructor, so hotkeys are ignored until it
        /// becomes the DataContext.
        /// </summary>
        private MainViewModel? _viewModel;
        /// <summary>
        /// Number of outstanding ShowDim(true) calls; the dim layer is visible while it is above
        /// zero.
        /// </summary>
        private int _dimCount;

        public MainWindow()
        {
            InitializeComponent();

            // Service Entry 화면으로 시작
            ContentArea.Content = PageFactory.CreateServiceEntry();
            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel = new MainViewModel(new DialogService());
            DataContext = _viewModel;
        }

        /// <summary>
        /// Teardown order: hotkeys are detached first so no key reaches a view model being
        /// disposed, then the hosted page, then the window's own view model.
        /// </summary>
        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // 단축키 이벤트 구독 해제
            InputManager.Current.PreProcessInput -= OnPreProcessInput;
                    
            // ContentControl에 로드된 UserControl의 ViewModel 정리
            if (ContentArea.Content is FrameworkElement content &&
                content.DataContext is IDisposable vm)
            {
                vm.Dispose();
            }
                    
            ContentArea.Content = null;
                    
            // ViewModel 정리
            _viewModel?.Dispose();
            _viewModel = null;
                    
            // 이벤트 핸들러 해제
            Loaded -= MainWindow_Loaded;
            Unloaded -= MainWindow_Unloaded;
            DataContext = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            // 단축키 이벤트 구독
            InputManager.Current.PreProcessInput += OnPreProcessInput;
        }
        
        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            // PreProcessInput sees every input event in the app, so anything that is not a
            // key-down is dropped before any other work.
            if (e.StagingItem.Input is not KeyEventArgs keyEvent)
                return;

            if (keyEvent.RoutedEvent != Keyboard.PreviewKeyDownEvent)
                return;

            // Alt 조합만 처리
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt)
                return;

            // The hook is not tied to this window, so Alt keys pressed while another window of the
            // app is active are ignored here.
            if (!IsActive)
                return;

            if (DataContext is not MainViewModel vm)
                return;
                
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for
            // example, Alt+2 arrives as Key.System with SystemKey D2, and D2 is what gets passed
            // on.
            var key = keyEvent.Key == Key.System
                ? keyEvent.SystemKey
                : keyEvent.Key;            

            if (vm.TryHandleHotKey(key))
            {
                // Only keys the view model accepts are marked handled, which stops further routing
                // of that key press.
                keyEvent.Handled = true;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        public async Task NavigateToPage(UserControl page, bool isBackward = false)
        {
            // The state is updated before the animation is awaited, so it already names the new
            // page while the slide runs.
            App.State.CurrentPage = page;
            await PageTransitionHelper.SlideTransitionAsync(ContentArea, page, isBackward); // 슬라이드로 페이지 전환
        }

        public void ShowDim(bool show)
        {
            // With two dialogs open the count is 2, and closing one leaves 1, so the dim stays
            // visible; an extra hide call clamps the count at 0 instead of going negative.
            if (show) _dimCount++;
            else _dimCount = Math.Max(0, _dimCount - 1);

            DimLayer.Visibility = _dimCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            // 포커스 제거 (커서 잔상 방지)
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }

        // 우측 드로어: 공지사항 / 설정 페이지로 이동
        private async void NoticeMenu_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.IsRightDrawerOpen = false;
            await NavigateToPage(new NoticeView());
        }

        private async void SettingMenu_Click(object sender, RoutedEventArgs e)
        {
            _viewModel!.IsRightDrawerOpen = false;
            await NavigateToPage(new SettingView());
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 창 닫기 요청이 들어오면 기본적으로 취소한다. 창을 숨기자.
            if (!((App)Application.Current)._isExit)
            {
                // Cancelling keeps the window object alive so it can be shown again; the close
                // only goes through when _isExit is set.
                e.Cancel = true;
                Hide();
            }
        }
    }
}
