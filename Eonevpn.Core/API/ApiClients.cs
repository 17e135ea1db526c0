using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    // SKELETON: issue 4 replaces this file with one file a class.
    public static class ApiClientOptions
    {
        public static HashSet<string> AllowedHosts { get; set; } = new HashSet<string>();
    }

    public static class AuthEvents
    {
        public static event Action OnLogoutRequired;
    }

    public class AuthClient : IDisposable
    {
        public Task Login(string userId, string password) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class ServiceClient : IDisposable
    {
        public Task<ApiListResponse<Service>> FetchServices(int page, int size, string keyword, bool isLogoutOnFail = false) => throw new NotImplementedException();
        public Task<ApiResponse<Service>> GetServiceDetail(string subId, bool isLogoutOnFail = false) => throw new NotImplementedException();
        public Task<bool> GetServiceActive(string subId) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class NoticeClient : IDisposable
    {
        public Task<ApiListResponse<Notice>> FetchNotices(int page, int size, bool isLogoutOnFail = false) => throw new NotImplementedException();
        public void Dispose() { }
    }

    /// <summary>VpnConnection's calls (issue 5 uses, issue 4 writes).</summary>
    public class VpnClient : IDisposable
    {
        /// <summary>Throws ServiceExpiredException for an ended or expired service; HttpRequestException when the server can't be reached.</summary>
        public Task<AccessInfo> GetAccessInfo(string subId, VPNProtocol protocol) => throw new NotImplementedException();
        public Task ReportConnect(string subId, VPNProtocol protocol) => throw new NotImplementedException();
        public Task ReportDisconnect(string subId) => throw new NotImplementedException();
        public Task<VpnServiceState> GetServiceState(string subId) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class VpnServiceState
    {
        /// <summary>The service has ended or expired.</summary>
        public bool Ended { get; set; }
        /// <summary>Some session holds the service connected.</summary>
        public bool Connected { get; set; }
        /// <summary>This client's session is the one that holds it.</summary>
        public bool Mine { get; set; }
    }

    public class ServiceExpiredException : Exception
    {
        public ServiceExpiredException(string message) : base(message) { }
    }

    /// <summary>SettingManager's update check (issue 3 uses, issue 4 writes).</summary>
    public class AppClient : IDisposable
    {
        public Task<string> GetAppVersion() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
