/*
 * Declares the confirm, alert and progress-box operations view models call, so they can be given
 * DialogService or another implementation.
 */
using Cynerio.App.Views.MessageBox;

namespace Cynerio.App.Services.Interface
{
    public interface IDialogService
    {
        bool ShowConfirm(string message);
        bool ShowConfirm(string subId, string message);
        void ShowAlert(string message);
        ConnectingBox ConnectingBox();
        DisConnectingBox DisConnectingBox();
    }
}
