/*
 * Lists notices. The first page loads when the view appears, and further pages load when the list
 * is scrolled to its bottom. Clicking an item opens its notice page on the home site, and the back
 * button slides to the service entry page. Unloading detaches both lifecycle handlers and disposes
 * the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using Cynerio.App.Navigation;
using Cynerio.App.ViewModels;

namespace Cynerio.App.Views
{
    /// <summary>
    /// NoticeView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NoticeView : UserControl
    {
        private readonly NoticeViewModel _noticeViewModel;

        public NoticeView()
        {
            InitializeComponent();

            _noticeViewModel = new NoticeViewModel();
            DataContext = _noticeViewModel;

            Loaded += NoticeView_Loaded;
            Unloaded += NoticeView_Unloaded;
        }

        private async void NoticeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Requests page 1 with 20 items; later pages come from LoadNoticesMore.
            await _noticeViewModel.LoadNotices(1, 20);
        }

        private void NoticeView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= NoticeView_Loaded;
            Unloaded -= NoticeView_Unloaded;

            _noticeViewModel?.Dispose();
            DataContext = null;
        }

        private void OnNoticeClick(object sender, MouseButtonEventArgs e)
        {
            // MainWindow가 실행 중인지 확인 (트레이 모드)
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                if (sender is FrameworkElement element && element.DataContext is NoticeItemModel model)
                {
                    // The URL is HomeURL followed by /support/notice/ and the item's No;
                    // Process.Start with a URL hands it to the shell, which opens it in the
                    // default browser.
                    System.Diagnostics.Process.Start($@"{SecureSettings.Options.HomeURL}/support/notice/{model.No}");
                }
            }
               

            // The click is marked handled whether or not a page was opened, so it does not bubble
            // further.
            e.Handled = true;
        }

        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // isBackward reverses the slide direction so the transition reads as going back.
                await mainWindow.NavigateToPage(PageFactory.CreateServiceEntry(), isBackward: true);
            }
        }

        private async void ScrollNotice_Change(object sender, ScrollChangedEventArgs e)
        {
            // Changes caused by content or viewport resizing, such as appended items, are skipped,
            // so only scrolling itself can trigger a load.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null)
            {
                return;
            }

            // Also avoids dividing by zero when every item fits in the viewport.
            if (scrollViewer.ScrollableHeight == 0)
            {
                return;
            }

            // This is the fraction scrolled: an offset of 300 with a scrollable height of 300
            // gives 1, the bottom, while 150 gives 0.5 and nothing loads.
            var currentOffset = scrollViewer.VerticalOffset / scrollViewer.ScrollableHeight;

            // IsMoreLoading keeps repeated scroll events at the bottom from starting overlapping
            // loads.
            if (currentOffset >= 1 && !_noticeViewModel.IsMoreLoading)
            {
                await _noticeViewModel.LoadNoticesMore();
            }
        }
    }
}
