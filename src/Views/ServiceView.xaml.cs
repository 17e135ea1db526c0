/*
 * Lists the member's services. The first page loads when the view appears, and further pages load
 * when the list is scrolled to its bottom. Clicking a service slides to its detail page. Unloading
 * detaches both lifecycle handlers and disposes the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cynerio.App.ViewModels;

namespace Cynerio.App.Views
{
    /// <summary>
    /// ServiceView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServiceView : UserControl
    {
        private readonly ServiceViewModel _serviceViewModel;

        public ServiceView()
        {
            InitializeComponent();

            _serviceViewModel = new ServiceViewModel();
            DataContext = _serviceViewModel;

            Loaded += ServiceView_Loaded;
            Unloaded += ServiceView_Unloaded;
        }

        private async void ServiceView_Loaded(object sender, RoutedEventArgs e)
        {
            // 1페이지 20개; 다음 페이지는 LoadServicesMore 가 불러온다.
            await _serviceViewModel.LoadServices(1, 20);
        }

        private void ServiceView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ServiceView_Loaded;
            Unloaded -= ServiceView_Unloaded;

            _serviceViewModel?.Dispose();
            DataContext = null;
        }

        private async void OnServiceClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (Application.Current.MainWindow is MainWindow mainWindow
                && sender is FrameworkElement element
                && element.DataContext is ServiceItemModel model)
            {
                await mainWindow.NavigateToPage(new ServiceDetailView(model.SubId));
            }
        }

        private async void ScrollService_Change(object sender, ScrollChangedEventArgs e)
        {
            // 항목 추가 등 크기 변화는 건너뛰고, 스크롤만 보고 더 불러온다.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null || scrollViewer.ScrollableHeight == 0)
            {
                return;
            }

            var currentOffset = scrollViewer.VerticalOffset / scrollViewer.ScrollableHeight;

            if (currentOffset >= 1 && !_serviceViewModel.IsMoreLoading)
            {
                await _serviceViewModel.LoadServicesMore();
            }
        }
    }
}
