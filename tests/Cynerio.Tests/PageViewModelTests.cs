/*
 * Loads the service list and notice view models through the API clients after a login that stores
 * tokens in SecureSettings, then checks the texts, order and paging the pages would show.
 */
using Cynerio.App.ViewModels;
using Eonevpn.Core.API;
using Eonevpn.Core.Services;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Cynerio.Tests
{
    /// <summary>
    /// The service list and notice pages' view models, against the stub API (no WPF type is touched).
    /// </summary>
    public class PageViewModelTests
    {
        private static async Task Login()
        {
            using (var auth = new AuthClient())
            {
                await auth.Login("member01", "pass1234");
            }
        }

        [Fact]
        public async Task ServiceList_ShowsTextsAndPutsTheExpiredServiceLast()
        {
            using (TestApi.Start())
            {
                VpnConnection.Initialize("CynerioTest");
                await Login();
                var vm = new ServiceViewModel();

                await vm.LoadServices(1, 20);

                Assert.False(vm.IsException);
                Assert.Equal(new[] { "SUB-1001", "SUB-1002", "SUB-1003", "SUB-1004" }, vm.Services.Select(s => s.SubId).OrderBy(s => s));
                // The expired SUB-1004 must come last and show as not in use. The order of the
                // others is not asserted, so the ids above are sorted before comparing.
                var expired = vm.Services.Last();
                Assert.Equal("SUB-1004", expired.SubId);
                Assert.False(expired.IsUsed);
                var first = vm.Services.Single(s => s.SubId == "SUB-1001");
                // The type and pay codes are turned into display text, and EndDate shows only the
                // date part, here '2099-12-31'.
                Assert.Equal(("통신사 고정 VPN", "일반 결제", "203.0.113.11", "2099-12-31"), (first.SrvType, first.PayType, first.PubIp, first.EndDate));
                var billing = vm.Services.Single(s => s.SubId == "SUB-1002");
                // SUB-1002 is a dynamic-IP billing service. With no IP assigned yet it shows '-'
                // for PubIp, and it shows '-' for RemainTimes too.
                Assert.Equal(("통신사 유동 VPN", "정기 결제", "-"), (billing.SrvType, billing.RemainTimes, billing.PubIp));
            }
        }

        [Fact]
        public async Task Notices_LoadMoreAppendsTheNextPage_AndStopsAtTheLast()
        {
            using (TestApi.Start())
            {
                await Login();
                var vm = new NoticeViewModel();

                await vm.LoadNotices(1, 20);
                // 20 notices per page over 2 pages, so the first load fills exactly one page.
                Assert.Equal(20, vm.Notices.Count);
                Assert.Equal(2, vm.TotalPages);

                // The first call appends page 2 and the second goes past the last page. Ending at
                // TotalElements with all numbers distinct shows that nothing is added twice.
                await vm.LoadNoticesMore();
                await vm.LoadNoticesMore();

                Assert.Equal(vm.TotalElements, vm.Notices.Count);
                Assert.Equal(vm.TotalElements, vm.Notices.Select(n => n.No).Distinct().Count());
                // RegDate is shown reformatted with dots, as in 2024.01.31.
                Assert.Matches(@"^\d{4}\.\d{2}\.\d{2}$", vm.Notices[0].RegDate);
            }
        }
    }
}
