/*
 * Shows a message with a single OK button; closing without setting DialogResult makes ShowDialog
 * return false.
 */
using System.Windows;

namespace Cynerio.App.Views.MessageBox
{
    /// <summary>
    /// AlertBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AlertBox : Window
    {
        public AlertBox(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
