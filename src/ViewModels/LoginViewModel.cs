/*
 * Validates the entered credentials, authenticates them through the auth client, and reports each
 * outcome to the view as a UI signal rather than a return value. On success it stores the
 * remember-id and auto-login choices and marks the shared app state as logged in. Failures are
 * logged and mapped to either an Unauthorized or a generic Exception signal.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Security;
using Eonevpn.Core.UiActions;
using Eonevpn.Core.Utils;
using Cynerio.App.Views;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace Cynerio.App.ViewModels
{
	public class LoginViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
	{
		private readonly AuthClient _authClient;
		public event EventHandler<UiSignal<LoginEvents, object>> Ui;
		private bool _disposed;

		private bool _isPasswordVisible;
		public bool IsPasswordVisible
		{
			get => _isPasswordVisible;
			set => SetProperty(ref _isPasswordVisible, value);
		}

		public LoginViewModel()
		{
			_authClient = new AuthClient();
		}

		public async Task Login(string userId, string password, bool isRememberId, bool isAutoLogin)
		{
			// The id is checked before the password, so when both are blank only IdEmpty is
			// signalled and no request is made.
			if (string.IsNullOrWhiteSpace(userId))
			{
				Ui?.Invoke(this, new UiSignal<LoginEvents, object>(LoginEvents.IdEmpty));
				return;
			}

			if (string.IsNullOrWhiteSpace(password))
			{
				Ui?.Invoke(this, new UiSignal<LoginEvents, object>(LoginEvents.PasswordEmpty));
				return;
			}

			// The dim overlay is shown only when the current main window is the login window;
			// otherwise login is null and both ShowDim calls are skipped.
			var login = Application.Current.MainWindow as LoginWindow;
			try
			{
				login?.ShowDim(true);

				await _authClient.Login(userId, password);

				SecureSettings.Update(s =>
				{
					// With remember off the stored id is emptied, and the auto-login id is kept
					// only when auto-login is on, so remember=false with auto=true empties UserId
					// but sets AutoLoginId.
					s.UserId = isRememberId ? userId : string.Empty;
					s.IsRememberId = isRememberId;
					s.IsAutoLogin = isAutoLogin;
					// 자동로그인 대상의 아이디
					s.AutoLoginId = isAutoLogin ? userId : string.Empty;
				});

				App.State.IsLogin = true;
				App.State.CurrentUserId = userId;

				Ui?.Invoke(this, new UiSignal<LoginEvents, object>(LoginEvents.LoginSucced));
			}
			catch (UnauthorizedAccessException ex)
			{
				LogManager.Instance.Log("로그인 실패: " + ex.Message);
				Ui?.Invoke(this, new UiSignal<LoginEvents, object>(LoginEvents.Unauthorized));
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log($"요청 실패: {ex}");
				Ui?.Invoke(this, new UiSignal<LoginEvents, object>(LoginEvents.Exception));
			}
			finally
			{
				login?.ShowDim(false);
			}
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			// Clearing Ui drops the view's subscribers, so any later signal goes nowhere.
			Ui = null;
			_authClient?.Dispose();
		}
	}
}
