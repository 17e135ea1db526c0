/*
 * Shows one subscription by building its view model from the given id. On load it subscribes the
 * view model's events and then awaits the service load. On unload it unsubscribes, disposes the
 * view model and clears the DataContext.
 */
using Eonevpn.Core.Utils;
using Cynerio.App.Services;
using Cynerio.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cynerio.App.Views
{
    /// <summary>
    /// ServiceDetailView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServiceDetailView : UserControl
    {
        private ServiceDetailViewModel? _vm;
        public ServiceDetailView(string subId)
        {
            try
            {
                InitializeComponent();

                _vm = new ServiceDetailViewModel(subId, new DialogService());
                DataContext = _vm;

                Loaded += ServiceDetailView_Loaded;
                Unloaded += ServiceDetailView_Unloaded;
            }
            catch (Exception ex)
            {
                // Construction errors are logged and swallowed, so the control is still returned
                // to its caller.
                LogManager.Instance.Log($"Exception:::: {ex.Message}");
            }
        }


        private async void ServiceDetailView_Loaded(object sender, RoutedEventArgs e)
        {
            _vm.SubscribeEvents();
            await _vm.LoadService();
        }
        private void ServiceDetailView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both handlers are removed first, so the cleanup runs only on the first unload and a
            // later load does not reach the released view model.
            Unloaded -= ServiceDetailView_Unloaded;
            Loaded -= ServiceDetailView_Loaded;

            _vm?.UnSubscribeEvents();
            _vm?.Dispose();
            DataContext = null;
            _vm = null;
        }
    }
}
