/*
 * The main window's title bar: login id, logout, minimise and close, and dragging the window by
 * the bar.
 */
using Cynerio.App.Services;
using Cynerio.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cynerio.App.Views.Fragments
{
    /// <summary>
    /// ControlPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ControlPanel : UserControl
    {
        public ControlPanel()
        {
            InitializeComponent();
            DataContext = new ControlPanelModel(new DialogService());
        }

        private void DragPoint(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                Window.GetWindow(this)?.DragMove();
        }
    }
}
