/*
 * Shows a message with OK and Cancel, reporting the choice through DialogResult.
 */
using System.Windows;

namespace Cynerio.App.Views.MessageBox
{
    /// <summary>
    /// ConfirmBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConfirmBox : Window
    {
        public ConfirmBox(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a box opened with ShowDialog closes it and becomes the value
            // ShowDialog returns, which ShowConfirm compares with true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
