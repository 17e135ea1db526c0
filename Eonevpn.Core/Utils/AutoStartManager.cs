using Microsoft.Win32;
using System.Diagnostics;

namespace Eonevpn.Core.Utils
{
    /// <summary>
    /// 현재 사용자의 Run 키에 이 실행 파일을 등록/해제해 Windows 시작 시 실행되게 한다.
    /// </summary>
    public static class AutoStartManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void RegisterAutoStart(string name)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                key.SetValue(name, $"\"{Process.GetCurrentProcess().MainModule.FileName}\"");
            }
        }

        public static void UnregisterAutoStart(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                key?.DeleteValue(name, false);
            }
        }
    }
}
