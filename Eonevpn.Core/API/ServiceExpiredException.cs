using System;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 종료되었거나 기간이 끝난 서비스에 접속 정보를 요청했을 때 (403 SERVICE_EXPIRED).
    /// </summary>
    public class ServiceExpiredException : Exception
    {
        public ServiceExpiredException(string message) : base(message) { }
    }
}
