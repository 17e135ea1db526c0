/*
 * Backs the window's control panel: it minimizes or hides the window, runs a confirmed logout, and
 * shows a login indicator and user id mirrored from the shared app state. The constructor copies
 * the state once. It then copies it again whenever the login flag or user id changes, so
 * LoginVisibility and LoginId follow logins and logouts made elsewhere. Logout clears stored
 * tokens and auto-login settings, resets the app state, disconnects any VPN session and then opens
 * the login window through the dispatcher.
 */
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.UiActions;
using Eonevpn.Core.Utils;
using Cynerio.App.Constants;
using Cynerio.App.Navigation;
using Cynerio.App.Services.Interface;
using Cynerio.App.Views;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cynerio.App.ViewModels
{
	public class ControlPanelModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
	{
		private Visibility _loginVisibility = Visibility.Collapsed;
		private readonly IDialogService _dialogService;

		public ICommand MiniMizeWindowCommand { get; }
		public ICommand CloseWindowCommand { get; }
		public Visibility LoginVisibility
		{
			get => _loginVisibility;
			set => SetProperty(ref _loginVisibility, value);
		}
		public ICommand LogoutCommand { get; }

		private string _loginId;
		public string LoginId
		{
			get => _loginId;
			set => SetProperty(ref _loginId, value);
		}
		public ControlPanelModel(IDialogService dialogService)
		{
			_dialogService = dialogService;

			MiniMizeWindowCommand = new RelayCommand(_ => MiniMizeWindow());
			CloseWindowCommand = new RelayCommand(_ => CloseWindow());
			LogoutCommand = new RelayCommand(async _ => await Logout());

			ApplyState();

			App.State.PropertyChanged += (_, e) =>
			{
				// Other property changes, such as CurrentPage, are ignored because they do not
				// affect the panel.
				if (e.PropertyName == nameof(AppState.IsLogin)
					|| e.PropertyName == nameof(AppState.CurrentUserId))
				{
					ApplyState();
				}
			};
		}

		private void ApplyState()
		{
			LoginVisibility = App.State.IsLogin ? Visibility.Visible : Visibility.Collapsed;
			LoginId = App.State.CurrentUserId;
		}

		// 창 최소화
		private void MiniMizeWindow()
		{
			try
			{
				if (System.Windows.Application.Current.MainWindow != null)
					System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log("ExecuteMinimize 오류: " + ex.Message);
			}
		}
		// 창 닫기
		private void CloseWindow()
		{
			try
			{
				// The null-conditional call does nothing when there is no main window.
				Application.Current.MainWindow?.Hide();// Window.Close가 아닌 Window.Hide
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log("ExecuteClose 오류: " + ex.Message);
			}
		}

		// 로그아웃
		private async Task Logout()
		{
			try
			{
				// Returning on a declined confirmation leaves settings, state and connection
				// untouched.
				if (!_dialogService.ShowConfirm(AppConstants.PopupMessages.LogoutConfirm)) { return; }

				// The logout steps run only while the main window is the current MainWindow;
				// otherwise a confirmed logout does nothing.
				if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
				{
					SecureSettings.Update(s =>
					{
						s.AccessToken = string.Empty;
						s.RefreshToken = string.Empty;
						s.IsAutoLogin = false;
						s.AutoLoginId = string.Empty;
						s.MemberType = string.Empty;
					});

					// Resetting the state fires IsLogin and CurrentUserId changes, which the
					// constructor's handler turns into a collapsed indicator and an empty id
					// before the window switches.
					App.State.Dispose();
					if (VpnConnection.Instance != null)
					{
						await VpnConnection.Instance.DisconnectAsync();
					}

					// Dispatcher.Invoke : UI 스레드에서 안전하게 실행 
					await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
					{
						PageFactory.CreateLoginWindow();
					});
				}
			}
			catch (Exception ex)
			{
				// Any failure, including one from the disconnect, is only logged, and settings
				// already cleared stay cleared.
				LogManager.Instance.Log("Logout Error " + ex.Message);
			}
		}
	}
}
