using System.Windows;

namespace Cynerio.App.Views.MessageBox
{
    /// <summary>
    /// DisConnectingBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DisConnectingBox : Window
    {
        private bool _isClosed;

        public DisConnectingBox()
        {
            InitializeComponent();
            Closed += (s, e) => _isClosed = true;
        }

        // 상태 처리기와 Dispose 가 같은 상자를 두 번 닫을 수 있어, 이미 닫힌 상자는 건너뛴다.
        public void Close_Box()
        {
            if (!_isClosed)
            {
                Close();
            }
        }
    }
}
