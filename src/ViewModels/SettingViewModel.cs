/*
 * Edits the stored app settings. The constructor loads them from SecureSettings and shows empty
 * hotkeys as the "사용 안함" placeholder. SaveSettings checks the keys, registers or removes
 * auto-start under "CynerioVPN", writes everything back in one Update call and confirms with an
 * alert.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Eonevpn.Core.Security;
using Eonevpn.Core.Utils;
using Cynerio.App.Constants;
using Cynerio.App.Navigation;
using Cynerio.App.Services.Interface;
using Cynerio.App.Utils;
using Cynerio.App.Views;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Cynerio.App.ViewModels
{
    public class SettingViewModel : ObservableObject, IDisposable
    {
        private readonly IDialogService _dialogService;

        private bool _disposed = false;
        private string _subId;

        public string SubId
        {
            get => _subId;
            set => SetProperty(ref _subId, value);
        }

        private bool _isAutoLogin;
        private bool _isAutoStart;
        private string _connectKey;
        private string _disconnectKey;

        public SettingViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;

            // 기존 설정 불러오기
            var setting = SecureSettings.Load();

            IsAutoLogin = setting.IsAutoLogin;
            IsAutoStart = setting.IsAutoStart;
            // The placeholder replaces an empty key for display, and SaveSettings writes it back
            // unchanged.
            ConnectKey = string.IsNullOrEmpty(setting.ConnectKey) ? "사용 안함" : setting.ConnectKey;
            DisconnectKey = string.IsNullOrEmpty(setting.DisconnectKey) ? "사용 안함" : setting.DisconnectKey;

            // Taken from the app state, not from the stored settings.
            SubId = App.State.CurrentUserId;

            SaveCommand = new RelayCommand(_ => SaveSettings());
            BackCommand = new RelayCommand(async _ => await Back());
        }

        public bool IsAutoLogin
        {
            get => _isAutoLogin;
            set => SetProperty(ref _isAutoLogin, value);
        }

        public bool IsAutoStart
        {
            get => _isAutoStart;
            set => SetProperty(ref _isAutoStart, value);
        }

        public string ConnectKey
        {
            get => _connectKey;
            set => SetProperty(ref _connectKey, value);
        }

        public string DisconnectKey
        {
            get => _disconnectKey;
            set => SetProperty(ref _disconnectKey, value);
        }

        public System.Windows.Input.ICommand SaveCommand { get; }
        public System.Windows.Input.ICommand BackCommand { get; }

        private void SaveSettings()
        {
            // Two equal hotkeys are refused unless both are the "사용 안함" placeholder; nothing is
            // saved or registered then.
            if (ConnectKey == DisconnectKey && ConnectKey != "사용 안함")
            {
                _dialogService.ShowAlert(AppConstants.PopupMessages.DuplicateKey);
                return;
            }

            // 시작 프로그램 설정 변경
            if (IsAutoStart)
            {
                AutoStartManager.RegisterAutoStart("CynerioVPN");
            }
            else
            {
                AutoStartManager.UnregisterAutoStart("CynerioVPN");
            }

            // 설정 저장
            SecureSettings.Update(s =>
            {
                s.IsAutoLogin = IsAutoLogin;
                // Turning auto-login off also clears the stored login id.
                s.AutoLoginId = IsAutoLogin ? App.State.CurrentUserId : string.Empty;
                s.IsAutoStart = IsAutoStart;
                s.ConnectKey = ConnectKey;
                s.DisconnectKey = DisconnectKey;
            });

            _dialogService.ShowAlert(AppConstants.PopupMessages.SettingSaved);

        }

        private async Task Back()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                await mainWindow.NavigateToPage(PageFactory.CreateServiceEntry(), true);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            (_dialogService as IDisposable)?.Dispose();
        }
    }
}
