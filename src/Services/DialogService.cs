/*
 * Shows the app's message boxes over the current main window (login or main), which stays dimmed
 * while a box is open. Confirm and alert boxes are modal; the connecting and disconnecting boxes
 * open without blocking and are closed by their caller through Close_Box().
 */
using Cynerio.App.Services.Interface;
using Cynerio.App.Views;
using Cynerio.App.Views.MessageBox;
using System.Windows;

namespace Cynerio.App.Services
{
    public class DialogService : IDialogService
    {
        public bool ShowConfirm(string message)
        {
            var box = new ConfirmBox(message);
            AttachOwner(box);
            return box.ShowDialog() == true;
        }

        // message 의 {0} 자리에 서비스 아이디가 들어간다.
        public bool ShowConfirm(string subId, string message)
        {
            return ShowConfirm(string.Format(message, subId));
        }

        public void ShowAlert(string message)
        {
            var box = new AlertBox(message);
            AttachOwner(box);
            box.ShowDialog();
        }

        public ConnectingBox ConnectingBox()
        {
            var box = new ConnectingBox();
            AttachOwner(box);
            box.Show();
            return box;
        }

        public DisConnectingBox DisConnectingBox()
        {
            var box = new DisConnectingBox();
            AttachOwner(box);
            box.Show();
            return box;
        }

        // 현재 메인 창을 소유자로 두고, 상자가 닫힐 때까지 어둡게 한다.
        private static void AttachOwner(Window box)
        {
            var owner = Application.Current.MainWindow;
            if (owner == null)
            {
                return;
            }

            box.Owner = owner;
            ShowDim(owner, true);
            box.Closed += (s, e) => ShowDim(owner, false);
        }

        private static void ShowDim(Window owner, bool show)
        {
            if (owner is MainWindow mainWindow)
            {
                mainWindow.ShowDim(show);
            }
            else if (owner is LoginWindow loginWindow)
            {
                loginWindow.ShowDim(show);
            }
        }
    }
}
