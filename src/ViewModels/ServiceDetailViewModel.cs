/*
 * Backs the detail page for one subscription. LoadService fetches it by the id given to the
 * constructor and turns it into a ServiceItemModel with display strings and button visibilities
 * through Map. It then replays the current VpnConnection state, so a connection started elsewhere
 * shows correctly. Connect and disconnect requests go to the shared VpnConnection singleton, and
 * its status events come back through OnVpnStatusChanged. HandleVpnState turns them, on the UI
 * thread, into status text, progress dialogs and the elapsed-time timer. SubscribeEvents must be
 * called for live updates; Dispose unhooks the event, stops the timer and closes any open dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Eonevpn.Core.API;
using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using Cynerio.App.Constants;
using Cynerio.App.Navigation;
using Cynerio.App.Services;
using Cynerio.App.Services.Interface;
using Cynerio.App.Utils;
using Cynerio.App.Views;
using Cynerio.App.Views.MessageBox;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace Cynerio.App.ViewModels
{
    public class ServiceDetailViewModel : ObservableObject, IDisposable
    {
        // 연결 상태
        private bool _isDisConnected = true;
        /// <summary>
        /// Makes Dispose run its cleanup once; later calls return at once.
        /// </summary>
        private bool _disposed = false;

        private readonly ServiceClient _serviceClient;
        private readonly IDialogService _dialogService;
        private ConnectingBox _connectingBox;
        private DisConnectingBox _disconnectingBox;

        /// <summary>
        /// Set while OnConnect runs, so repeated clicks during its confirmations, active check or
        /// connect call return early instead of starting a second attempt; every exit path of
        /// OnConnect clears it again.
        /// </summary>
        private bool _isConnectTry = false;
        /// <summary>
        /// Ticks once a second on the dispatcher to refresh ConnectedTime; it runs only from
        /// SetStatusConnected until the next disconnect or fresh, non-retry connect.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Connection start copied from VpnConnection.LastConnectTime; while null, TimerTick shows
        /// zero time.
        /// </summary>
        private DateTime? _startTime;

        /// <summary>
        /// Fixed at construction and used for every detail fetch, so one instance always shows the
        /// same subscription.
        /// </summary>
        private string _subId;

        // UI용 아이템 (XAML에서 ServiceItemModel로 바인딩)
        private ServiceItemModel _service;

        public ServiceItemModel Service
        {
            get => _service;
            set => SetProperty(ref _service, value);
        }

        private bool _isConnected;

        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        public bool IsDisConnected
        {
            get => _isDisConnected;
            set => SetProperty(ref _isDisConnected, value);
        }

        private VPNProtocol _selectedProtocol = VPNProtocol.PPTP;

        public VPNProtocol SelectedProtocol
        {
            get => _selectedProtocol;
            set => SetProperty(ref _selectedProtocol, value);
        }

        private string _connectStatus;

        public string ConnectStatus
        {
            get => _connectStatus;
            set => SetProperty(ref _connectStatus, value);
        }

        private string _pubIp;

        public string PubIp
        {
            get => _pubIp;
            set => SetProperty(ref _pubIp, value);
        }

        private string _connectedTime;

        public string ConnectedTime
        {
            get => _connectedTime;
            set => SetProperty(ref _connectedTime, value);
        }

        private Visibility _isBackBtnEnabled;

        public Visibility IsBackBtnEnabled
        {
            get => _isBackBtnEnabled;
            set => SetProperty(ref _isBackBtnEnabled, value);
        }

        private bool _isExpired;

        public bool IsExpired
        {
            get => _isExpired;
            set
            {
                // ConnectVisibility and ApplyVisibility are computed from this flag with no
                // backing field, so they must be raised here or their bindings keep the old value.
                if (SetProperty(ref _isExpired, value))
                {
                    OnPropertyChanged(nameof(ConnectVisibility));
                    OnPropertyChanged(nameof(ApplyVisibility));
                }
            }
        }

        private bool _isException;

        public bool IsException
        {
            get => _isException;
            set => SetProperty(ref _isException, value);
        }

        private Visibility _ipChangeVisibility = Visibility.Collapsed;

        public Visibility IpChangeVisibility
        {
            get => _ipChangeVisibility;
            set => SetProperty(ref _ipChangeVisibility, value);
        }

        private Visibility _serviceExtendVisibility = Visibility.Collapsed;

        public Visibility ServiceExtendVisibility
        {
            get => _serviceExtendVisibility;
            set => SetProperty(ref _serviceExtendVisibility, value);
        }

        /// <summary>
        /// Exactly one of the two is visible: an expired service hides connect and shows apply
        /// instead.
        /// </summary>
        public Visibility ConnectVisibility => (IsExpired) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ApplyVisibility => (IsExpired) ? Visibility.Visible : Visibility.Collapsed;

        private Visibility _remainTimesVisibility = Visibility.Collapsed;

        public Visibility RemainTimesVisibility
        {
            get => _remainTimesVisibility;
            set => SetProperty(ref _remainTimesVisibility, value);
        }

        // ─────────────
        // COMMANDS
        // ─────────────
        public System.Windows.Input.ICommand RefreshCommand { get; }

        public System.Windows.Input.ICommand ConnectCommand { get; }
        public System.Windows.Input.ICommand DisconnectCommand { get; }
        public System.Windows.Input.ICommand CommonConnectCommand { get; }
        public System.Windows.Input.ICommand SelectProtocolCommand { get; }
        public System.Windows.Input.ICommand BackCommand { get; }
        public System.Windows.Input.ICommand IpChangeCommand { get; }
        public System.Windows.Input.ICommand ServiceExtendCommand { get; }
        public System.Windows.Input.ICommand ServiceApplyCommand { get; }

        public ServiceDetailViewModel(string subId, IDialogService dialogService)
        {
            _subId = subId;

            _serviceClient = new ServiceClient();
            _dialogService = dialogService;

            // Also executed from HandleVpnState when the service expires, so the page reloads and
            // remaps itself.
            RefreshCommand = new RelayCommand(async _ => await LoadService());

            ConnectCommand = new RelayCommand(async _ => await OnConnect());
            DisconnectCommand = new RelayCommand(async _ => await OnDisconnect());
            // Toggles between connect and disconnect according to IsConnected.
            CommonConnectCommand = new RelayCommand(_ => OnCommonConnect());
            SelectProtocolCommand = new RelayCommand(param =>
            {
                // The command parameter must be a string protocol name; anything else is ignored.
                if (param is string protocol)
                    OnProtocolSelected(protocol);
            });

            BackCommand = new RelayCommand(async _ => await OnBackAsync());
            IpChangeCommand = new RelayCommand(_ => OnIpChange());
            ServiceExtendCommand = new RelayCommand(_ => OnServiceExtend());
            ServiceApplyCommand = new RelayCommand(_ => OnServiceApply());

            // A DispatcherTimer raises Tick on the thread that created it, so TimerTick can set
            // bound properties directly.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += TimerTick;

            // 기본 서버/연결 상태 초기값
            ConnectStatus = "접속대기";
            ConnectedTime = "00:00:00";

            // 뒤로가기 버튼 표시여부 등
            var setting = SecureSettings.Load();
            // Members whose type is "sub" get no back button.
            IsBackBtnEnabled = setting.MemberType != "sub" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Besides building the item, sets IsExpired and RemainTimesVisibility on this view model,
        /// so calling it changes the page before the result is assigned. An expired service is
        /// marked unused and gets "-" placeholders plus empty-string conversions for its types.
        /// </summary>
        private ServiceItemModel Map(Service s)
        {
            IsExpired = DateUtils.IsExpired(s.EndDate);
            var item = new ServiceItemModel
            {
                IsConnected = ConvertUtils.IsConnection(s.ConnectType),
                SubId = s.SubId,
                // 기본값 할당
                PubIp = "-",
                IsUsed = s.SrvType != null
            };

            if (IsExpired)
            {
                item.IsUsed = false;
                item.SrvType = ConvertUtils.ToServiceType("");
                item.PayType = ConvertUtils.ToPayType("");
                item.RemainTimes = "-";
                item.EndDate = "-";
            }
            else
            {
                item.SrvType = ConvertUtils.ToServiceType(s.SrvType);
                item.PayType = ConvertUtils.ToPayType(s.PayType);

                item.PubIp = s.PubIp ?? "-";

                item.RemainTimes = DateUtils.GetRemainTime(s.EndDate, false);
                // Only the "일반 결제" pay type shows a real end date in yyyy-MM-dd form; any other
                // pay type shows the "정기 결제" text in its place.
                item.EndDate = item.PayType.Equals("일반 결제")
                    ? DateUtils.ToFormat(s.EndDate, "yyyy-MM-dd")
                    : "정기 결제";
            }

            // Remaining time is shown for "일반 결제" items and for expired items (where it reads
            // "-"), and hidden otherwise.
            RemainTimesVisibility = item.PayType.Equals("일반 결제") || IsExpired ? Visibility.Visible : Visibility.Collapsed;
            return item;
        }

        /// <summary>
        /// Not called by the constructor; the owner must call it, and every call adds one more
        /// handler, so it has to be paired with UnSubscribeEvents or Dispose.
        /// </summary>
        public void SubscribeEvents()
        {
            // 이벤트 구독
            VpnConnection.Instance.OnStatusChanged += OnVpnStatusChanged;
        }

        public void UnSubscribeEvents()
        {
            // 이벤트 구독 해제
            VpnConnection.Instance.OnStatusChanged -= OnVpnStatusChanged;
        }

        public async Task LoadService()
        {
            try
            {
                // Both buttons are hidden first, so after a reload they reappear only if the fresh
                // data qualifies.
                IpChangeVisibility = Visibility.Collapsed;
                ServiceExtendVisibility = Visibility.Collapsed;

                // 2. 서비스 정보 조회 (갱신 상황이든 아니든 최신 정보를 가져와서 연결 상태를 동기화)
                var res = await _serviceClient.GetServiceDetail(_subId, true);
                // Cleared only after the fetch returns; any throw, including one from a null
                // Service below, jumps to the catch and sets it.
                IsException = false;
                if (res?.Data != null)
                {
                    // With no data in the response, Service keeps its previous value and the rest
                    // runs against it.
                    Service = Map(res.Data);
                }

                // 3. VPN 연결 상태 동기화 (Map이 아닌 여기서 처리)
                if (VpnConnection.Instance?.Session?.SubId == Service.SubId)
                {
                    OnProtocolSelected(VpnConnection.Instance.Session.Protocol.ToString());
                    PubIp = Service.PubIp;
                }
                else
                {
                    PubIp = Service.SrvType.Equals("통신사 고정 VPN") ? Service.PubIp : "-";
                }

                // Replays the singleton's current progress through the same handler as live
                // events, so a page opened mid-connection shows the right state; the handler drops
                // it unless the session is this subscription's.
                OnVpnStatusChanged(this, (VpnConnection.Instance.ConnectProgress, VpnConnection.Instance?.Session));

                // 4. 서비스 상태에 따른 UI 처리
                if (!Service.IsUsed)
                {
                    ConnectStatus = "-";
                }

                // 5. 고정IP 변경 프로세스 사용 여부에 따른 visible 처리
                if (Service.PayType.Equals("정기 결제") && Service.SrvType.Equals("통신사 고정 VPN"))
                {
                    IpChangeVisibility = Visibility.Visible;
                }

                if (Service.PayType.Equals("일반 결제"))
                {
                    ServiceExtendVisibility = Visibility.Visible;

                    if (Service.SrvType.Equals("통신사 고정 VPN"))
                    {
                        IpChangeVisibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                IsException = true;
                LogManager.Instance.Log($"Error loading services: {ex.Message}");
            }
        }

        // ─────────────
        // CONNECT / DISCONNECT
        // ─────────────
        private async Task OnConnect()
        {
            // Returns without effect when nothing is loaded, an attempt is already running, the
            // service is not usable, or the singleton is reconnecting.
            if (Service == null || _isConnectTry || !Service.IsUsed || VpnConnectionStatus.ReConnecting.Equals(VpnConnection.Instance.ConnectProgress))
                return;

            _isConnectTry = true;

            // Any existing session, even for another subscription, needs the user's confirmation;
            // the dialog is given that session's SubId.
            if (VpnConnection.Instance.IsConnected && !_dialogService.ShowConfirm(VpnConnection.Instance.Session.SubId, AppConstants.PopupMessages.DuplicateConnect))
            {
                _isConnectTry = false;
                return;
            }

            bool isActive;
            try
            {
                // Asks the server whether the service is already active; a failure ends the
                // attempt with only a log entry and no dialog.
                isActive = await _serviceClient.GetServiceActive(Service.SubId);
            }
            catch (Exception ex)
            {
                _isConnectTry = false;
                LogManager.Instance.Log($"Error checking service active: {ex.Message}");
                return;
            }

            if (isActive && !_dialogService.ShowConfirm("", AppConstants.PopupMessages.ActiveConnect))
            {
                _isConnectTry = false;
                return;
            }

            // Only the exact "통신사 고정 VPN" string maps to a static IP; every other value, including
            // null, connects as dynamic.
            var srvType =
                "통신사 고정 VPN".Equals(Service.SrvType)
                    ? SrvTypeCode.StaticIp
                    : SrvTypeCode.DynamicIp;

            // On success the box stays open; HandleVpnState closes it once the status moves past
            // Connecting.
            _connectingBox = _dialogService.ConnectingBox();

            try
            {

                bool ok = await VpnConnection.Instance.ConnectAsync(
                    SelectedProtocol,
                    Service.SubId,
                    srvType
                );

                // A false result is turned into an exception so that both a false result and a
                // throw close the box in the catch.
                if (!ok)
                    throw new Exception();

                return;
            }
            catch
            {
                // The close is marshalled through Invoke because the await continuation may not be
                // on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _connectingBox?.Close_Box();
                    _connectingBox = null;
                });
            }
            finally
            {
                // Runs on the early return after success as well, so the flag is always cleared.
                _isConnectTry = false;
            }
        }


        private async Task OnDisconnect()
        {
            // The page itself is not updated here; the Disconnecting and Disconnected events drive
            // the UI.
            await VpnConnection.Instance.DisconnectAsync();
            return;
        }

        private void OnProtocolSelected(string protocolName)
        {
            // ToUpper makes matching case-insensitive, e.g. "ikev2" selects IKEV2; an unknown name
            // keeps the current protocol.
            SelectedProtocol = protocolName.ToUpper() switch
            {
                "OPENVPN" => VPNProtocol.OpenVPN,
                "PPTP" => VPNProtocol.PPTP,
                "L2TP" => VPNProtocol.L2TP,
                "IKEV2" => VPNProtocol.IKEV2,
                _ => SelectedProtocol
            };
        }
        private void OnVpnStatusChanged(object sender, (VpnConnectionStatus status, VpnSessionContext context) state)
        {
            if (Service == null) return;
            // Events with no session or for another subscription are dropped, so several pages can
            // listen to the same singleton.
            if (state.context is null || state.context.SubId != Service.SubId) return;

            // UI 스레드에서 실행하도록 보장
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke is synchronous: the raising thread waits until the UI thread has handled
                // the state.
                Application.Current.Dispatcher.Invoke(() => HandleVpnState(state.status, state.context));
                return;
            }

            HandleVpnState(state.status, state.context);
        }

        private void HandleVpnState(VpnConnectionStatus status, VpnSessionContext context)
        {
            // The connecting box stays open only while Connecting or Disconnecting; every other
            // status, ReConnecting included, closes it.
            if (!VpnConnectionStatus.Connecting.Equals(status) && !VpnConnectionStatus.Disconnecting.Equals(status))
            {
                _connectingBox?.Close_Box();
                _connectingBox = null;
            }

            switch (status)
            {
                case VpnConnectionStatus.Connecting:
                    SetStatusConnecting();
                    break;
                case VpnConnectionStatus.ReConnecting:
                    SetStatusConnecting(true);
                    break;
                case VpnConnectionStatus.Connected:
                    SetStatusConnected(context);
                    break;
                case VpnConnectionStatus.Disconnecting:
                    // Opened here and closed only on Disconnected or in Dispose; other end states
                    // leave it as it is.
                    _disconnectingBox = _dialogService.DisConnectingBox();
                    break;
                case VpnConnectionStatus.Disconnected:
                    SetStatusDisconnected();
                    _disconnectingBox?.Close_Box();
                    break;
                case VpnConnectionStatus.NetworkError:
                    SetStatusDisconnected();
                    _dialogService.ShowAlert(AppConstants.PopupMessages.NetworkError);
                    break;
                case VpnConnectionStatus.Failed:
                case VpnConnectionStatus.Canceled:
                    SetStatusDisconnected();

                    // Canceled resets the page silently; only Failed shows an alert.
                    if (status.Equals(VpnConnectionStatus.Failed))
                        _dialogService.ShowAlert(AppConstants.PopupMessages.ConnectFailed);
                    break;
                case VpnConnectionStatus.ForceDisconnected:
                    SetStatusDisconnected();
                    _dialogService.ShowAlert(AppConstants.PopupMessages.ForceDisConnectFailed);
                    break;
                case VpnConnectionStatus.ServiceExpired:
                    {
                        SetStatusDisconnected();
                        // Reloading remaps the service, which flips IsExpired and swaps the
                        // connect button for apply.
                        RefreshCommand.Execute(null);
                    }
                    break;
                case VpnConnectionStatus.Canceling:
                default:
                    break;
            }
        }

        /// <summary>
        /// With retry true the timer keeps running and ConnectedTime is kept, so a reconnect does
        /// not reset the elapsed time.
        /// </summary>
        private void SetStatusConnecting(bool retry = false)
        {
            ConnectStatus = "접속중";

            IsConnected = false;
            IsDisConnected = false;

            if (!retry)
            {
                _timer.Stop();
                ConnectedTime = "00:00:00";
            }

            // Only the static type shows its server-side address while not connected; other types
            // show "-".
            PubIp = Service.SrvType.Equals("통신사 고정 VPN") ? Service.PubIp : "-";
        }

        private void SetStatusConnected(VpnSessionContext context)
        {
            ConnectStatus = "접속완료";
            IsConnected = true;
            IsDisConnected = false;

            // The start comes from the singleton rather than the current time, so a state replayed
            // by LoadService still counts from the real connect.
            _startTime = VpnConnection.Instance.LastConnectTime;
            _timer.Start();

            // The address comes from the live session context; null shows "-".
            PubIp = context.AccessInfo.Pip ?? "-";
            // 서비스에 IsConnected 갱신 (목록에서 사용)
            Service.IsConnected = true;
        }

        private void SetStatusDisconnected()
        {
            ConnectStatus = "접속대기";
            IsConnected = false;
            IsDisConnected = true;

            _timer.Stop();
            ConnectedTime = "00:00:00";

            PubIp = Service.SrvType.Equals("통신사 고정 VPN") ? Service.PubIp : "-";
            // 서비스에 IsConnected 갱신 (목록에서 사용)
            Service.IsConnected = false;
        }

        // ─────────────
        // TIMER
        // ─────────────
        private void TimerTick(object sender, EventArgs e)
        {
            if (!_startTime.HasValue)
            {
                ConnectedTime = "00:00:00";
                return;
            }

            // Example: 26 h 5 min 3 s gives "26:05:03"; hours use TotalHours, so they are not
            // wrapped at 24.
            TimeSpan diff = DateTime.Now - _startTime.Value;
            ConnectedTime = $"{(int)diff.TotalHours:D2}:{diff.Minutes:D2}:{diff.Seconds:D2}";
        }

        // 뒤로가기: 서비스 목록 페이지로 이동
        private async Task OnBackAsync()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // Returns to the service list page.
                await mainWindow.NavigateToPage(PageFactory.CreateServiceEntry(), true);
            }
        }

        private void OnIpChange()
        {
            // UseShellExecute hands the URL to the system's default browser.
            var psi = new ProcessStartInfo
            {
                FileName = "https://vpn-portal.example/my/ip-change",
                UseShellExecute = true
            };
            Process.Start(psi);
        }


        /// <summary>
        /// Picks one of four payment pages from the pay type and service type; "정기 결제" goes to a
        /// billing page and anything else to a normal page, each split by static or dynamic type.
        /// </summary>
        private void OnServiceExtend()
        {
            // 기본 URL
            string targetUrl = "https://vpn-portal.example/payment/dynamic-normal";

            // 정기 결제 여부 확인
            if ("정기 결제".Equals(Service.PayType))
            {
                // 정적 IP vs 동적 IP 확인
                targetUrl = "통신사 고정 VPN".Equals(Service.SrvType)
                    ? "https://vpn-portal.example/payment/static-billing"
                    : "https://vpn-portal.example/payment/dynamic-billing";
            }
            else // 일반 결제
            {
                // 정적 IP vs 동적 IP 확인
                if ("통신사 고정 VPN".Equals(Service.SrvType))
                {
                    targetUrl = "https://vpn-portal.example/payment/static-normal";
                }
                // 일반 & 동적은 기본 URL(dynamic-normal) 사용
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = targetUrl,
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        private void OnServiceApply()
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://vpn-portal.example",
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        /// <summary>
        /// async void, so the command returns before the connect or disconnect finishes.
        /// </summary>
        private async void OnCommonConnect()
        {
            if (IsConnected)
            {
                await OnDisconnect();
            }
            else
            {
                await OnConnect();
            }
        }

        /// <summary>
        /// Removing the handler from the singleton's event matters because the singleton would
        /// otherwise keep this view model reachable and keep updating it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _timer.Stop();
            _timer.Tick -= TimerTick;

            UnSubscribeEvents();
            _serviceClient?.Dispose();
            _connectingBox?.Close_Box();
            _connectingBox = null;
            _disconnectingBox?.Close_Box();
            _disconnectingBox = null;
        }
    }
}
