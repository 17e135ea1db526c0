/*
 * Hosts the settings view model, created with a dialog service, and disposes it when the view
 * unloads.
 */
using Cynerio.App.Services;
using Cynerio.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Cynerio.App.Views
{
    /// <summary>
    /// SettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingView : UserControl
    {
        private readonly SettingViewModel _vm;

        public SettingView()
        {
            InitializeComponent();
            _vm = new SettingViewModel(new DialogService());
            DataContext = _vm;
            Unloaded += SettingView_Unloaded;
        }

        private void SettingView_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself, so disposal happens only on the first unload.
            Unloaded -= SettingView_Unloaded;
            _vm?.Dispose();
            DataContext = null;
        }
    }
}
