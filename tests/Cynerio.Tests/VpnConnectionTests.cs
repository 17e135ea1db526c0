/*
 * Integration tests that drive the VpnConnection singleton through its connect, disconnect,
 * cancel, redial and forced-disconnect paths. They run against the stub API server and a stub
 * rasdial script placed first on PATH. The constructor points the singleton at a per-test
 * temporary folder and state file, shortens its monitor interval and records every OnStatusChanged
 * event. Each test starts the stub API and logs in before connecting. Assertions compare the
 * recorded status sequence, the phone book written into the folder, the stub rasdial state file
 * and the service state the API reports. DisposeAsync disconnects and deletes the folder so no
 * test leaves a live connection behind.
 */
using ApiServer;
using Eonevpn.Core.API;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Eonevpn.Core.Constants.VpnConnectionStatus;

namespace Cynerio.Tests
{
    /// <summary>
    /// VpnConnection against the stub API and stubs/rasdial (put on PATH; its state file is per test).
    /// </summary>
    public class VpnConnectionTests : IAsyncLifetime
    {
        private const string Entry = "CynerioTest";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), $"cynerio-vpn-{Guid.NewGuid():N}");
        /// <summary>
        /// Written by the status handler and read by Statuses, both under a lock on the list
        /// itself.
        /// </summary>
        private readonly List<(VpnConnectionStatus Status, VpnSessionContext Session)> _events = new List<(VpnConnectionStatus, VpnSessionContext)>();
        private StubApiServer _server;

        /// <summary>
        /// The stub rasdial reads this path from RASDIAL_STATE; the tests expect it to hold the
        /// entry name while a link is up and to be empty once the link is hung up.
        /// </summary>
        private string StateFile => Path.Combine(_dir, "rasdial-state");
        private VpnConnection Vpn => VpnConnection.Instance;

        public VpnConnectionTests()
        {
            Directory.CreateDirectory(_dir);
            var stubs = StubsDir();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending makes the stub rasdial the first one found on PATH; the StartsWith check
            // keeps later test instances from adding the folder again.
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("RASDIAL_STATE", StateFile);

            VpnConnection.AppFolder = _dir;
            // A short interval lets the redial and takeover tests see the monitor react well
            // inside WaitForAsync's limit of about five seconds.
            VpnConnection.MonitorInterval = TimeSpan.FromMilliseconds(100);
            VpnConnection.Initialize(Entry);
            // Instance is shared across tests, so each constructor adds its own handler, which
            // feeds only this instance's list.
            Vpn.OnStatusChanged += (s, e) =>
            {
                lock (_events) _events.Add(e);
            };
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            // Hangs up whatever the test left connected; _server may already be null if the
            // unreachable case disposed of it.
            await Vpn.DisconnectAsync();
            _server?.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task ConnectThenDisconnect()
        {
            await StartApiAsync();

            Assert.True(await Vpn.ConnectAsync(VPNProtocol.PPTP, "SUB-1001", SrvTypeCode.StaticIp));
            Assert.Equal(new[] { Connecting, Connected }, Statuses());
            Assert.True(Vpn.IsConnected);
            Assert.NotNull(Vpn.LastConnectTime);
            Assert.False(string.IsNullOrEmpty(Vpn.Session.AccessInfo.Pip));
            var book = File.ReadAllText(Path.Combine(_dir, Entry + ".pbk"));
            Assert.Contains($"[{Entry}]", book);
            // The phone book written for PPTP carries VpnStrategy=1, while the IKEV2 test expects
            // 7.
            Assert.Contains("VpnStrategy=1", book);
            Assert.Contains("PhoneNumber=" + Vpn.Session.AccessInfo.Server, book);
            Assert.Equal(new[] { Entry }, File.ReadAllLines(StateFile));
            var state = await StateAsync("SUB-1001");
            Assert.True(state.Connected && state.Mine);

            Assert.True(await Vpn.DisconnectAsync());
            Assert.Equal(new[] { Connecting, Connected, Disconnecting, Disconnected }, Statuses());
            Assert.False(Vpn.IsConnected);
            Assert.Equal(Disconnected, Vpn.ConnectProgress);
            Assert.Equal("SUB-1001", Vpn.Session.SubId);
            Assert.Empty(File.ReadAllLines(StateFile));
            Assert.False((await StateAsync("SUB-1001")).Connected);
            // A second disconnect, with nothing connected, reports false.
            Assert.False(await Vpn.DisconnectAsync());
        }

        [Fact]
        public async Task ConnectingToAnotherServiceHangsUpTheFirst()
        {
            await StartApiAsync();
            await Vpn.ConnectAsync(VPNProtocol.PPTP, "SUB-1001", SrvTypeCode.StaticIp);

            Assert.True(await Vpn.ConnectAsync(VPNProtocol.IKEV2, "SUB-1002", SrvTypeCode.DynamicIp));
            Assert.Equal(new[] { Connecting, Connected, Disconnecting, Disconnected, Connecting, Connected }, Statuses());
            Assert.Equal(new[] { "SUB-1001", "SUB-1001", "SUB-1001", "SUB-1001", "SUB-1002", "SUB-1002" }, _events.Select(e => e.Session.SubId));
            Assert.Contains("VpnStrategy=7", File.ReadAllText(Path.Combine(_dir, Entry + ".pbk")));
            Assert.False((await StateAsync("SUB-1001")).Connected);
            Assert.True((await StateAsync("SUB-1002")).Mine);
        }

        [Theory]
        [InlineData("expired", ServiceExpired)]
        [InlineData("refused", Failed)]
        [InlineData("unreachable", NetworkError)]
        public async Task ConnectRefused(string reason, VpnConnectionStatus expected)
        {
            var subId = "SUB-1001";
            // SUB-1004 is expected to be an expired service in the stub data.
            if (reason == "expired")
                subId = "SUB-1004";
            string data = null;
            if (reason == "refused")
            {
                // 빈 VPN 비밀번호: stubs/rasdial이 691로 거절한다
                data = Path.Combine(_dir, "data.json");
                // Blanks that one password in a copy of the data file, leaving the shared file
                // untouched.
                File.WriteAllText(data, File.ReadAllText(TestApi.DataFile).Replace("\"vpn-1001\"", "\"\""));
            }
            await StartApiAsync(data);
            if (reason == "unreachable")
            {
                // The server is stopped after login, so the connect attempt holds a token but has
                // no API to call.
                _server.Dispose();
                _server = null;
            }

            Assert.False(await Vpn.ConnectAsync(VPNProtocol.L2TP, subId, SrvTypeCode.StaticIp));
            Assert.Equal(new[] { Connecting, expected }, Statuses());
            Assert.False(Vpn.IsConnected);
            Assert.Equal(subId, Vpn.Session.SubId);
            // The state file may not exist at all when rasdial was never run, so a missing file
            // counts as not connected.
            Assert.False(File.Exists(StateFile) && File.ReadAllLines(StateFile).Any());
        }

        [Fact]
        public async Task DisconnectWhileConnectingCancels()
        {
            await StartApiAsync();

            // Not awaited, so the disconnect arrives while the connect is still in progress.
            var connect = Vpn.ConnectAsync(VPNProtocol.PPTP, "SUB-1001", SrvTypeCode.StaticIp);
            Assert.True(await Vpn.DisconnectAsync());
            Assert.False(await connect);
            Assert.Equal(new[] { Connecting, Canceling, Canceled }, Statuses());
            Assert.False(Vpn.IsConnected);
            Assert.False(File.Exists(StateFile) && File.ReadAllLines(StateFile).Any());
        }

        [Fact]
        public async Task DroppedLinkIsRedialled()
        {
            await StartApiAsync();
            await Vpn.ConnectAsync(VPNProtocol.PPTP, "SUB-1001", SrvTypeCode.StaticIp);

            // Emptying the state file makes the stub rasdial report no active link, which the
            // monitor is expected to treat as a drop and redial.
            File.WriteAllText(StateFile, "");
            await WaitForAsync(s => s.Count(x => x == Connected) == 2);
            Assert.Equal(new[] { Connecting, Connected, ReConnecting, Connected }, Statuses());
            Assert.True(Vpn.IsConnected);
            Assert.Equal(new[] { Entry }, File.ReadAllLines(StateFile));
        }

        [Fact]
        public async Task TakeoverByAnotherSessionForcesDisconnect()
        {
            await StartApiAsync();
            await Vpn.ConnectAsync(VPNProtocol.PPTP, "SUB-1001", SrvTypeCode.StaticIp);

            using (var http = new HttpClient())
            {
                // A second session claims the same subscription with the same token; the monitor
                // is expected to notice that the service no longer belongs to this session and
                // force a disconnect.
                var request = new HttpRequestMessage(HttpMethod.Post, _server.BaseUrl + "/api/vpn/connect")
                {
                    Content = new StringContent("{\"subId\":\"SUB-1001\",\"protocol\":\"PPTP\"}", Encoding.UTF8, "application/json")
                };
                request.Headers.Add("X-Session-Id", "another-session");
                // The token comes from the settings file that the login in StartApiAsync saved.
                request.Headers.Add("Authorization", "Bearer " + SecureSettings.Load().AccessToken);
                (await http.SendAsync(request)).EnsureSuccessStatusCode();
            }

            await WaitForAsync(s => s.Contains(ForceDisconnected));
            Assert.Equal(new[] { Connecting, Connected, ForceDisconnected }, Statuses());
            Assert.False(Vpn.IsConnected);
            Assert.Empty(File.ReadAllLines(StateFile));
        }

        private async Task StartApiAsync(string dataFile = null)
        {
            // Logs in as the stub data's member so that the connect and service-state calls that
            // follow are authorized.
            _server = TestApi.Start(dataFile);
            using (var auth = new AuthClient())
                await auth.Login("member01", "pass1234");
        }

        private static async Task<VpnServiceState> StateAsync(string subId)
        {
            using (var client = new VpnClient())
                return await client.GetServiceState(subId);
        }

        // 모든 상태는 자기 세션을 싣고 온다
        private VpnConnectionStatus[] Statuses()
        {
            lock (_events)
            {
                Assert.All(_events, e => Assert.NotNull(e.Session));
                return _events.Select(e => e.Status).ToArray();
            }
        }

        private async Task WaitForAsync(Func<VpnConnectionStatus[], bool> done)
        {
            // Checks up to 100 times at 50 ms, about five seconds in all; if the condition never
            // holds, the final assert lists the statuses that were seen.
            for (int i = 0; i < 100 && !done(Statuses()); i++)
                await Task.Delay(50);
            Assert.True(done(Statuses()), string.Join(", ", Statuses()));
        }

        private static string StubsDir()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binary folder until it finds a folder that holds
            // stubs/rasdial.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "rasdial")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
