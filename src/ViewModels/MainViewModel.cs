/*
 * Handles the main window's background input: hotkeys, commands arriving over a named command
 * pipe, settings changes and forced logouts. The constructor loads hotkeys from stored settings,
 * starts the pipe server, and subscribes to the settings-change, pipe-command and logout-required
 * events. Dispose removes those subscriptions and releases the pipe server and service client.
 * Connect requests go to the detail view's commands when that view is showing; otherwise they fall
 * back to direct VPN calls. Work that touches windows or views is run through the application
 * dispatcher.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using Cynerio.App.Navigation;
using Cynerio.App.Services.Interface;
using Cynerio.App.Views;
using Cynerio.App.Views.MessageBox;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cynerio.App.ViewModels
{
	public class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
	{
		private ServiceClient _serviceClient;
		private readonly IDialogService _dialogService;

		private CommandPipeServer _commandServer;
		private bool _disposed;
		/// <summary>
		/// The delegate is kept in a field so Dispose can unsubscribe the same instance.
		/// </summary>
		private Action _logoutHandler;

		// [HotKey]
		public string ConnectKey { get; set; }
		public string DisconnectKey { get; set; }

		public MainViewModel(IDialogService dialogService)
		{
			_serviceClient = new ServiceClient();
			_dialogService = dialogService;

			// HotKey 설정 로드
			var settings = SecureSettings.Load();
			ConnectKey = settings.ConnectKey;
			DisconnectKey = settings.DisconnectKey;

			// PIPE ///
			_commandServer = new CommandPipeServer();
			_commandServer.Start("CynerioCommandPipe", "펜타VPN", "CynerioVPN", "start", "stop");
			_commandServer.TxtCommandReceive();

			SecureSettings.OnSettingsChanged += OnSettingsChangedHandler;
			_commandServer.ReceiveCommand += OnReceiveCommand;

			// 로그아웃
			_logoutHandler = async () =>
			{
				// Awaiting InvokeAsync with an async lambda completes once the lambda hands back
				// its task, not when OnLogoutRequired finishes.
				await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await OnLogoutRequired());
			};
			AuthEvents.OnLogoutRequired += _logoutHandler;
		}

		private async Task OnLogoutRequired()
		{
			try
			{
				// Logout proceeds only when the main window is showing, so a repeated request
				// while the login window is up is ignored.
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

					if (VpnConnection.Instance != null)
					{
						await VpnConnection.Instance.DisconnectAsync();
					}

					// Here the login window is created before the app state is reset, the reverse
					// of the control panel's logout.
					PageFactory.CreateLoginWindow();
					App.State.Dispose();
				}
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log("Logout Error " + ex.Message);
			}
		}

		// 핫키 처리
		public bool TryHandleHotKey(Key key)
		{
			// Connect is checked first, so if both settings match the same key only connect runs;
			// returning true tells the caller the key was consumed.
			if (StringUtils.IsMatchKey(ConnectKey, key))
			{
				OnConnectKeyPressed(this, EventArgs.Empty);
				return true;
			}
			if (StringUtils.IsMatchKey(DisconnectKey, key))
			{
				OnDisconnectKeyPressed(this, EventArgs.Empty);
				return true;
			}
			return false;
		}
		private void OnSettingsChangedHandler(SecureStorage s)
		{
			ConnectKey = s.ConnectKey;
			DisconnectKey = s.DisconnectKey;
		}

		// 연결 
		private void OnConnectKeyPressed(object sender, EventArgs e)
		{
			// Invoke blocks until the UI work finishes; nothing happens unless a detail view is
			// the current content.
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				if (Application.Current.MainWindow is MainWindow mainWindow
					 && mainWindow.ContentArea.Content is ServiceDetailView detailView
					 && detailView.DataContext is ServiceDetailViewModel vm)
				{
					// 연결 버튼 클릭
					vm.ConnectCommand.Execute(null);
					mainWindow.Focus();
				}
			});
		}
		// 연결 해제
		private void OnDisconnectKeyPressed(object sender, EventArgs e)
		{
			System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
			{
				if (Application.Current.MainWindow is not MainWindow mainWindow)
				{
					return;
				}

				var view = mainWindow.ContentArea.Content;
				// When the detail view shows the connected service, its own disconnect command
				// runs so that view updates itself.
				if (view is ServiceDetailView detailView
					 && detailView.DataContext is ServiceDetailViewModel vm
					 && vm.Service.SubId.Equals(VpnConnection.Instance?.Session?.SubId))
				{
					// 연결 해제 버튼 클릭
					vm.DisconnectCommand.Execute(null);
				}
				else if (VpnConnection.Instance != null && VpnConnection.Instance.IsConnected)
				{
					// Otherwise any active connection is dropped directly. The service list is
					// refreshed only if it is the current view and the disconnect reported
					// success.
					ServiceViewModel serviceViewModel = null;
					if (view is ServiceView serviceView
						 && serviceView.DataContext is ServiceViewModel listViewModel)
					{
						serviceViewModel = listViewModel;
					}

					// 연결 해제중 상자
					var disConnectBox = _dialogService.DisConnectingBox();

					// The disconnect runs off the UI thread while the disconnecting box stays
					// visible.
					var isDisconnect = await Task.Run(async () => await VpnConnection.Instance.DisconnectAsync());
					if (serviceViewModel != null && isDisconnect)
					{
						serviceViewModel.RefreshCommand.Execute(null);
					}

					// 연결 해제중 상자 닫기
					disConnectBox?.Close_Box();
				}
			});
		}

		private void OnReceiveCommand(object sender, CommandModel cmd)
		{
			try
			{
				switch (cmd.Cmd)
				{
					case "start":
						bool isProcessed = false;
						System.Windows.Application.Current.Dispatcher.Invoke(() =>
						{
							if (Application.Current.MainWindow is MainWindow mainWindow
								 && mainWindow.ContentArea.Content is ServiceDetailView detailView
								 && detailView.DataContext is ServiceDetailViewModel vm)
							{
								// A blank SubId targets whichever service the open detail view
								// shows.
								if (vm.Service.SubId.Equals(cmd.SubId) || string.IsNullOrWhiteSpace(cmd.SubId))
								{
									// Protocol EMPTY leaves the view's current protocol selection
									// unchanged.
									if (!VPNProtocol.EMPTY.Equals(cmd.Protocol))
									{
										vm.SelectProtocolCommand.Execute(cmd.Protocol.ToString());
									}

									// 연결
									vm.ConnectCommand.Execute(null);
									isProcessed = true;
								}
							}
						});

						// When no detail view handled the start, a named SubId with a protocol is
						// looked up and connected in the background.
						if (!isProcessed && !string.IsNullOrEmpty(cmd.SubId))	// PIPE 로 접속 id 값을 받을시 해당 서버로 접속
						{
							if (!VPNProtocol.EMPTY.Equals(cmd.Protocol))
							{
								_ = Task.Run(async () =>
								{
									Service service = null;
									// Main members search the first page of up to 100 services for
									// the id; other members can start only the service whose id
									// equals their own user id.
									if (SecureSettings.Load().MemberType.Equals("main"))
									{
										var list = (await _serviceClient.FetchServices(1, 100, ""))?.Data;
										service = list?.FirstOrDefault(x => x.SubId == cmd.SubId);
									}
									else if (App.State.CurrentUserId.Equals(cmd.SubId))
									{
										var response = await _serviceClient.GetServiceDetail(cmd.SubId);
										service = response?.Data;
									}

									// Only services whose ended flag is "N" are connected, and an
									// unparseable SrvType falls back to Static.
									if (service != null
										 && service.ServiceEndedYn.Equals("N", StringComparison.OrdinalIgnoreCase))
									{
										if (!Enum.TryParse(service.SrvType, true, out SrvTypeCode srvType))
										{
											srvType = SrvTypeCode.Static;
										}
										await Task.Run(async () =>
											 await VpnConnection.Instance.ConnectAsync(cmd.Protocol!, service.SubId, srvType)
										);
									}
								});
							}
						}
						break;
					case "stop":
						// Stop needs no view and discards the result; with no VPN instance it
						// completes with false.
						_ = Task.Run(async () =>
						{
							return await (VpnConnection.Instance?.DisconnectAsync() ?? Task.FromResult(false));
						});
						break;
				}
			}
			catch (Exception ex)
			{
				// Exceptions inside the fire-and-forget tasks are not caught here, only those
				// raised while dispatching the command.
				LogManager.Instance.Log("OnReceiveCommand Error: " + ex.Message);
			}
		}

		// 우측 드로어 열림 여부
		private bool _isRightDrawerOpen;
		public bool IsRightDrawerOpen
		{
			get => _isRightDrawerOpen;
			set => SetProperty(ref _isRightDrawerOpen, value);
		}

		public void Dispose()
		{
			if (_disposed) { return; }
			_disposed = true;

			AuthEvents.OnLogoutRequired -= _logoutHandler;
			SecureSettings.OnSettingsChanged -= OnSettingsChangedHandler;

			if (_commandServer != null)
			{
				_commandServer.ReceiveCommand -= OnReceiveCommand;
				_commandServer?.Dispose();
				_commandServer = null;
			}

			_serviceClient?.Dispose();
			_serviceClient = null;
		}
	}
}
