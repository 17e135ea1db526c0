/*
 * Drives one named dial-up VPN entry through rasdial. ConnectAsync gets credentials from
 * VpnClient, writes a single-entry .pbk phonebook, dials, reports the connection and starts a
 * background monitor. DisconnectAsync cancels a connect still in progress or ends an established
 * connection. _pending tracks the connect in progress so DisconnectAsync can cancel it and wait
 * for its outcome, and _lock makes disconnects and monitor passes take turns. Each status change
 * goes through Raise, which updates ConnectProgress, logs and fires OnStatusChanged on whichever
 * thread made the change.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eonevpn.Core.Services
{
    /// <summary>
    /// 시스템 다이얼러(rasdial)로 VPN 엔트리 하나를 접속/해제하고, 접속 중에는 링크와 서비스 상태를 감시한다.
    /// 상태 이벤트는 백그라운드 스레드에서 올 수 있다.
    /// </summary>
    public class VpnConnection
    {
        /// <summary>
        /// Null until Initialize runs; each call to Initialize replaces it with a new instance.
        /// </summary>
        public static VpnConnection Instance { get; private set; }

        /// <summary>전화번호부 파일을 두는 프로그램 폴더 (테스트에서 바꾼다).</summary>
        internal static string AppFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>접속 중 감시 주기 (테스트에서 줄인다).</summary>
        internal static TimeSpan MonitorInterval { get; set; } = TimeSpan.FromSeconds(5);

        public static void Initialize(string name)
        {
            Instance = new VpnConnection(name);
        }

        public event EventHandler<(VpnConnectionStatus, VpnSessionContext)> OnStatusChanged;
        /// <summary>
        /// Set only after a successful dial and connect report, and cleared in EndAsync.
        /// </summary>
        public bool IsConnected { get; private set; }
        public VpnSessionContext Session { get; private set; }
        public VpnConnectionStatus ConnectProgress { get; private set; } = VpnConnectionStatus.Disconnected;
        public DateTime? LastConnectTime { get; private set; }

        private readonly string _name;
        // 접속 후의 작업(해제, 감시)은 한 번에 하나씩
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The connect attempt in progress, or null; cleared when the attempt succeeds or ends.
        /// </summary>
        private PendingConnect _pending;
        /// <summary>
        /// Stops the current monitor loop; a new one is made for each successful connect, and it is
        /// nulled when the connection ends.
        /// </summary>
        private CancellationTokenSource _monitorCts;

        private class PendingConnect
        {
            public VpnSessionContext Session;
            /// <summary>
            /// DisconnectAsync cancels this; ConnectAsync checks it only between steps, so an API
            /// call or dial that is already running finishes first.
            /// </summary>
            public CancellationTokenSource Cts = new CancellationTokenSource();
            /// <summary>
            /// Completes with true only when the connect succeeded, which tells DisconnectAsync
            /// whether a connection is left to end.
            /// </summary>
            public TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        }

        private VpnConnection(string name)
        {
            _name = name;
        }

        private string PhonebookPath => Path.Combine(AppFolder, _name + ".pbk");

        public async Task<bool> ConnectAsync(VPNProtocol protocol, string subId, SrvTypeCode srvType)
        {
            // 엔트리는 하나뿐이므로 연결돼 있으면 먼저 끊는다
            if (IsConnected)
                await DisconnectAsync();

            // The attempt is stored in _pending and Session before the first await, so a
            // DisconnectAsync that arrives during GetAccessInfo finds it and cancels it.
            var pending = new PendingConnect
            {
                Session = new VpnSessionContext { SubId = subId, Protocol = protocol, SrvType = srvType }
            };
            var session = pending.Session;
            Session = session;
            _pending = pending;
            Raise(VpnConnectionStatus.Connecting, session);

            bool result = false;
            try
            {
                using (var client = new VpnClient())
                {
                    // This can throw ServiceExpiredException, ApiError or network exceptions; the
                    // catch blocks below turn each into a status.
                    session.AccessInfo = await client.GetAccessInfo(subId, protocol);
                    if (pending.Cts.IsCancellationRequested)
                    {
                        Raise(VpnConnectionStatus.Canceled, session);
                        return false;
                    }

                    // The phonebook is rewritten on every attempt with the server address just
                    // received, under the same entry name.
                    WritePhonebook(protocol, session.AccessInfo.Server);
                    var dial = await DialAsync(session);
                    if (pending.Cts.IsCancellationRequested)
                    {
                        // If the cancel arrived while the dial succeeded, the new link is hung up
                        // before Canceled is reported.
                        if (dial.Code == 0)
                            await HangUpAsync();
                        Raise(VpnConnectionStatus.Canceled, session);
                        return false;
                    }

                    // A nonzero rasdial exit code means the dial did not connect; the output is
                    // logged and the status is Failed rather than NetworkError.
                    if (dial.Code != 0)
                    {
                        LogManager.Instance.Log($"VPN dial refused: {dial.Output}");
                        Raise(VpnConnectionStatus.Failed, session);
                        return false;
                    }

                    try
                    {
                        // If the connect report fails, the link is hung up and the exception is
                        // rethrown for the catch blocks below to classify.
                        await client.ReportConnect(subId, protocol);
                    }
                    catch
                    {
                        await HangUpAsync();
                        throw;
                    }
                }

                // IsConnected and the monitor are set before Connected is raised and _pending is
                // already null, so a handler that calls DisconnectAsync finds a connection to end.
                LastConnectTime = DateTime.Now;
                IsConnected = true;
                _pending = null;
                StartMonitor(session);
                Raise(VpnConnectionStatus.Connected, session);
                result = true;
                return true;
            }
            catch (ServiceExpiredException)
            {
                Raise(VpnConnectionStatus.ServiceExpired, session);
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is Win32Exception || ex is TaskCanceledException)
            {
                // API 서버나 다이얼러에 닿지 못함
                LogManager.Instance.Log($"VPN connect network error: {ex.Message}");
                // ApiError is an HttpRequestException, so server errors other than SERVICE_EXPIRED
                // also end here as NetworkError, as do HttpClient timeouts; a 401 after a failed
                // renewal is an UnauthorizedAccessException and falls through to Failed.
                Raise(VpnConnectionStatus.NetworkError, session);
                return false;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"VPN connect failed: {ex.Message}");
                Raise(VpnConnectionStatus.Failed, session);
                return false;
            }
            finally
            {
                // _pending is cleared only if it still points at this attempt, since a newer
                // ConnectAsync may have replaced it. Done is set last, after the final status, so
                // a waiting DisconnectAsync resumes only once the attempt has settled.
                if (_pending == pending)
                    _pending = null;
                pending.Done.TrySetResult(result);
            }
        }

        /// <summary>
        /// Returns true when it cancelled a connect or ended a connection, and false when there was
        /// nothing to end.
        /// </summary>
        public async Task<bool> DisconnectAsync()
        {
            var pending = _pending;
            if (pending != null)
            {
                // 접속 중이면 취소; 그 사이 접속이 끝났으면 아래에서 끊는다
                Raise(VpnConnectionStatus.Canceling, pending.Session);
                pending.Cts.Cancel();
                // Done is true when the attempt connected before it saw the cancel, so control
                // falls through and ends that connection; false means the attempt stopped without
                // connecting.
                if (!await pending.Done.Task)
                    return true;
            }

            // Waits for any monitor pass in progress, so a hang-up never overlaps a monitor check.
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected)
                    return false;

                var session = Session;
                Raise(VpnConnectionStatus.Disconnecting, session);
                await EndAsync(session, VpnConnectionStatus.Disconnected);
                return true;
            }
            finally
            {
                _lock.Release();
            }
        }

        // 끊고 API에 알린 뒤 상태를 알린다 (_lock 안에서 부른다)
        private async Task EndAsync(VpnSessionContext session, VpnConnectionStatus status)
        {
            // The monitor is cancelled first so its next delay ends; when a monitor pass calls
            // EndAsync itself, it already holds _lock.
            _monitorCts?.Cancel();
            _monitorCts = null;
            await HangUpAsync();
            // A failed report is only logged: the local link is already down, so the status still
            // moves on.
            try
            {
                using (var client = new VpnClient())
                    await client.ReportDisconnect(session.SubId);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"VPN disconnect report failed: {ex.Message}");
            }
            IsConnected = false;
            Raise(status, session);
        }

        private void StartMonitor(VpnSessionContext session)
        {
            _monitorCts = new CancellationTokenSource();
            var token = _monitorCts.Token;
            // Runs on the thread pool until EndAsync cancels the token.
            Task.Run(() => MonitorAsync(session, token));
        }

        private async Task MonitorAsync(VpnSessionContext session, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    // Task.Delay throws TaskCanceledException when the token is cancelled, which
                    // ends the loop.
                    await Task.Delay(MonitorInterval, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                await _lock.WaitAsync();
                try
                {
                    // Checked again after the lock is taken, because a disconnect, or EndAsync in
                    // the previous pass, may have ended the connection while this pass waited.
                    if (token.IsCancellationRequested || !IsConnected)
                        return;
                    await CheckAsync(session);
                }
                catch (Exception ex)
                {
                    // API가 잠깐 닿지 않아도 접속은 유지한다
                    LogManager.Instance.Log($"VPN monitor error: {ex.Message}");
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        private async Task CheckAsync(VpnSessionContext session)
        {
            // rasdial with no arguments lists the connected entry names one per line; the link
            // counts as up if any trimmed line equals _name, ignoring case.
            var list = await RunDialerAsync("");
            bool listed = list.Output.Split('\n').Any(line => line.Trim().Equals(_name, StringComparison.OrdinalIgnoreCase));
            if (!listed)
            {
                // 링크가 끊김: 한 번 다시 건다
                Raise(VpnConnectionStatus.ReConnecting, session);
                // One redial with the same credentials; if it fails, the session ends as
                // NetworkError and the service check is skipped.
                var dial = await DialAsync(session);
                if (dial.Code != 0)
                {
                    LogManager.Instance.Log($"VPN redial failed: {dial.Output}");
                    await EndAsync(session, VpnConnectionStatus.NetworkError);
                    return;
                }
                Raise(VpnConnectionStatus.Connected, session);
            }

            // The service state is checked on every pass, even when the link was fine: an ended
            // service ends with ServiceExpired, a connection held by another session ends with
            // ForceDisconnected, and Connected false changes nothing.
            VpnServiceState state;
            using (var client = new VpnClient())
                state = await client.GetServiceState(session.SubId);

            if (state.Ended)
                await EndAsync(session, VpnConnectionStatus.ServiceExpired);
            else if (state.Connected && !state.Mine)
                await EndAsync(session, VpnConnectionStatus.ForceDisconnected);
        }

        private void Raise(VpnConnectionStatus status, VpnSessionContext session)
        {
            // ConnectProgress is set before the handlers run, so they read the new status.
            ConnectProgress = status;
            LogManager.Instance.Log($"VPN {status} ({session?.SubId})");
            OnStatusChanged?.Invoke(this, (status, session));
        }

        // Windows 전화번호부(.pbk) 형식으로 이 엔트리만 쓴다
        private void WritePhonebook(VPNProtocol protocol, string server)
        {
            // VpnStrategy: 1 PPTP만, 3 L2TP만, 7 IKEv2만, 0 자동 (OpenVPN은 Windows 내장 유형이 없다)
            string strategy, device;
            // OpenVPN, EMPTY and any other value fall to the default: strategy 0 with the SSTP
            // device.
            switch (protocol)
            {
                case VPNProtocol.PPTP: strategy = "1"; device = "WAN Miniport (PPTP)"; break;
                case VPNProtocol.L2TP: strategy = "3"; device = "WAN Miniport (L2TP)"; break;
                case VPNProtocol.IKEV2: strategy = "7"; device = "WAN Miniport (IKEv2)"; break;
                default: strategy = "0"; device = "WAN Miniport (SSTP)"; break;
            }

            // Only this one section is written, so the file holds a single entry named _name, the
            // same name that rasdial dials and hangs up.
            var text = new StringBuilder()
                .AppendLine($"[{_name}]")
                .AppendLine("Encoding=1")
                .AppendLine("Type=2")
                .AppendLine($"VpnStrategy={strategy}")
                .AppendLine("MEDIA=rastapi")
                .AppendLine("Port=VPN2-0")
                .AppendLine($"Device={device}")
                .AppendLine("DEVICE=vpn")
                .AppendLine($"PhoneNumber={server}")
                .ToString();
            // Written as UTF-8 without a byte-order mark, and the whole file is overwritten each
            // time.
            File.WriteAllText(PhonebookPath, text, new UTF8Encoding(false));
        }

        private Task<(int Code, string Output)> DialAsync(VpnSessionContext session)
        {
            var info = session.AccessInfo;
            // Each credential is quoted on the command line, and /phonebook makes rasdial use this
            // file instead of the system phonebook.
            return RunDialerAsync($"{Quote(_name)} {Quote(info.UserName)} {Quote(info.Password)} /phonebook:{Quote(PhonebookPath)}");
        }

        private async Task HangUpAsync()
        {
            // A failed hang-up is logged, not thrown, so EndAsync and the cancel path carry on.
            var result = await RunDialerAsync($"{Quote(_name)} /disconnect");
            if (result.Code != 0)
                LogManager.Instance.Log($"VPN hang up: {result.Output}");
        }

        private static Task<(int Code, string Output)> RunDialerAsync(string arguments)
        {
            // The blocking process runs on a pool thread. Stdout is read to the end before
            // WaitForExit, so the child cannot stall on a full output pipe. If rasdial cannot
            // start, Process.Start throws Win32Exception, which ConnectAsync reports as
            // NetworkError.
            return Task.Run(() =>
            {
                var info = new ProcessStartInfo("rasdial", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return (process.ExitCode, output);
                }
            });
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash; null becomes
        /// "". For example, pa"ss becomes "pa\"ss".
        /// </summary>
        private static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }
}
