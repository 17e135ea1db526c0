/*
 * Runs the API client classes end to end against the server from TestApi.Start(). The tests cover
 * login and token storage, the host allow-list, paging, what a sub member may see, token renewal,
 * connect reports from two sessions, and access info. Most tests log in through AuthClient first,
 * and the clients used afterwards work from the tokens that login leaves in the process-wide
 * SecureSettings. Session identity comes from the static ApiHttp.SessionId, which one test swaps
 * and then restores.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Cynerio.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// Defaults to the main member's account. The AuthClient is disposed at once, so later
        /// calls depend on the tokens Login stored in SecureSettings rather than on this client.
        /// </summary>
        private static async Task Login(string userId = "member01", string password = "pass1234")
        {
            using (var auth = new AuthClient())
            {
                await auth.Login(userId, password);
            }
        }

        /// <summary>
        /// Runs once for a main member and once for a sub member, and the stored MemberType must
        /// match what the login reply carried for that account.
        /// </summary>
        [Theory]
        [InlineData("member01", "pass1234", "main")]
        [InlineData("SUB-2001", "pass2001", "sub")]
        public async Task Login_StoresTokensAndMemberType(string userId, string password, string memberType)
        {
            using (TestApi.Start())
            {
                await Login(userId, password);

                var stored = SecureSettings.Load();
                Assert.False(string.IsNullOrEmpty(stored.AccessToken));
                Assert.False(string.IsNullOrEmpty(stored.RefreshToken));
                Assert.Equal(memberType, stored.MemberType);
            }
        }

        [Fact]
        public async Task Login_WrongPassword_ThrowsUnauthorized()
        {
            using (TestApi.Start())
            {
                // After the 401, the stored access token must still be the empty string, so a
                // failed login writes nothing.
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Login("member01", "wrong"));
                Assert.Equal(string.Empty, SecureSettings.Load().AccessToken);
            }
        }

        [Fact]
        public async Task Login_ServerDown_ThrowsRequestFailure()
        {
            // No server is started on this port, so the connection itself fails. The URL is put in
            // AllowedHosts so that the failure comes from the network and not from the host check.
            var url = $"http://127.0.0.1:{TestApi.FreePort()}";
            TestApi.UseSettings(url);
            ApiClientOptions.AllowedHosts = new HashSet<string> { url };

            await Assert.ThrowsAnyAsync<HttpRequestException>(() => Login());
        }

        [Fact]
        public async Task AllowedHosts_RefusesAnotherHost_BeforeAnyRequest()
        {
            using (TestApi.Start())
            {
                // Only an unrelated host is allowed, so Login must throw InvalidOperationException
                // without sending a request, and no token may be stored.
                ApiClientOptions.AllowedHosts = new HashSet<string> { "https://adm.vendor.example" };

                await Assert.ThrowsAsync<InvalidOperationException>(() => Login());
                Assert.Equal(string.Empty, SecureSettings.Load().AccessToken);
            }
        }

        [Fact]
        public async Task FetchServices_PagesAcrossTwoPages()
        {
            using (TestApi.Start())
            using (var client = new ServiceClient())
            {
                await Login();

                // With 4 visible services and a page size of 3, page 1 holds 3 and page 2 holds
                // the 1 left over; total pages is (4 + 3 - 1) / 3 = 2.
                var first = await client.FetchServices(1, 3, "");
                var second = await client.FetchServices(2, 3, "");

                Assert.Equal(3, first.Data.Count);
                Assert.Single(second.Data);
                Assert.Equal(4, second.Pagination.TotalElements);
                Assert.Equal(2, second.Pagination.TotalPages);
                // The order inside a page is not asserted, so the ids are sorted before comparing.
                Assert.Equal(new[] { "SUB-1001", "SUB-1002", "SUB-1003", "SUB-1004" },
                    first.Data.Concat(second.Data).Select(s => s.SubId).OrderBy(s => s));
            }
        }

        [Fact]
        public async Task SubMember_SeesOnlyItsOwnService()
        {
            using (TestApi.Start())
            using (var client = new ServiceClient())
            {
                // A sub member sees only the service whose SubId equals its own user id. Asking
                // for another member's service must end in an HttpRequestException instead of
                // data.
                await Login("SUB-2001", "pass2001");

                var list = await client.FetchServices(1, 20, "");

                Assert.Equal("SUB-2001", Assert.Single(list.Data).SubId);
                await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetServiceDetail("SUB-1001"));
            }
        }

        [Fact]
        public async Task ExpiredAccessToken_IsRenewedAndTheCallRetried()
        {
            using (var server = TestApi.Start())
            using (var client = new NoticeClient())
            {
                // A 300 ms token lifetime and a 500 ms wait leave the access token expired before
                // the notice call, so the client has to renew with the refresh token and retry.
                server.TokenLifetime = TimeSpan.FromMilliseconds(300);
                await Login();
                var before = SecureSettings.Load();
                await Task.Delay(500);

                var notices = await client.FetchNotices(2, 20, true);

                // Six notices on page 2 at size 20 shows that the retried call returned data. Both
                // tokens differ afterwards because a refresh hands out a new pair.
                Assert.Equal(6, notices.Data.Count);
                var after = SecureSettings.Load();
                Assert.NotEqual(before.AccessToken, after.AccessToken);
                Assert.NotEqual(before.RefreshToken, after.RefreshToken);
            }
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public async Task FailedRenewal_RaisesLogoutOnlyWhenAsked(bool isLogoutOnFail, int expectedEvents)
        {
            var raised = 0;
            Action handler = () => raised++;
            using (TestApi.Start())
            using (var client = new ServiceClient())
            {
                await Login();
                // Neither stored token is known to the server, so the call gets a 401 and the
                // renewal fails as well. UnauthorizedAccessException is thrown either way, but
                // OnLogoutRequired fires only when isLogoutOnFail is true.
                SecureSettings.Update(s =>
                {
                    s.AccessToken = "stale";
                    s.RefreshToken = "unknown";
                });
                // AuthEvents is static, so the handler is removed in finally; a leftover handler
                // would count events raised by later tests.
                AuthEvents.OnLogoutRequired += handler;
                try
                {
                    await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.FetchServices(1, 20, "", isLogoutOnFail));
                }
                finally
                {
                    AuthEvents.OnLogoutRequired -= handler;
                }
                Assert.Equal(expectedEvents, raised);
            }
        }

        [Fact]
        public async Task ConnectReports_FromTwoSessions_DriveActiveAndConnectType()
        {
            // SessionId is static, so its value is saved here and restored in finally for the
            // tests that follow.
            var own = ApiHttp.SessionId;
            using (TestApi.Start())
            using (var services = new ServiceClient())
            using (var vpn = new VpnClient())
            {
                await Login();
                try
                {
                    // Session A reports the connect. The service now shows ConnectType Y but is
                    // not active for A, because active means held by a different session.
                    ApiHttp.SessionId = "A";
                    await vpn.ReportConnect("SUB-1001", VPNProtocol.PPTP);
                    Assert.False(await services.GetServiceActive("SUB-1001"));
                    Assert.Equal("Y", (await services.GetServiceDetail("SUB-1001")).Data.ConnectType);

                    ApiHttp.SessionId = "B";
                    // B sees the service active because A holds it. B's own connect then takes the
                    // service over, and the state call reports it as B's.
                    Assert.True(await services.GetServiceActive("SUB-1001"));
                    await vpn.ReportConnect("SUB-1001", VPNProtocol.L2TP); // B takes it over
                    Assert.True((await vpn.GetServiceState("SUB-1001")).Mine);

                    ApiHttp.SessionId = "A";
                    Assert.True(await services.GetServiceActive("SUB-1001"));
                    // A disconnect from a session that no longer holds the service changes
                    // nothing. ConnectType therefore stays Y until B, the holder, disconnects.
                    await vpn.ReportDisconnect("SUB-1001"); // A no longer holds it: no effect
                    Assert.Equal("Y", (await services.GetServiceDetail("SUB-1001")).Data.ConnectType);

                    ApiHttp.SessionId = "B";
                    await vpn.ReportDisconnect("SUB-1001");
                    Assert.Equal("N", (await services.GetServiceDetail("SUB-1001")).Data.ConnectType);
                }
                finally
                {
                    ApiHttp.SessionId = own;
                }
            }
        }

        [Fact]
        public async Task GetAccessInfo_GivesStaticIp_AndRefusesExpiredService()
        {
            using (TestApi.Start())
            using (var vpn = new VpnClient())
            {
                await Login();

                // SUB-1001 is a fixed-IP service, so its own public IP comes back. SUB-1004 is
                // expected to be past its end, so asking for its access info must raise
                // ServiceExpiredException.
                Assert.Equal("203.0.113.11", (await vpn.GetAccessInfo("SUB-1001", VPNProtocol.PPTP)).Pip);
                await Assert.ThrowsAsync<ServiceExpiredException>(() => vpn.GetAccessInfo("SUB-1004", VPNProtocol.PPTP));
            }
        }
    }
}
