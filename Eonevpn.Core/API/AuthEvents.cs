using System;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 토큰 갱신이 실패해 다시 로그인해야 할 때 알린다.
    /// </summary>
    public static class AuthEvents
    {
        public static event Action OnLogoutRequired;

        internal static void RaiseLogoutRequired() => OnLogoutRequired?.Invoke();
    }
}
