/*
 * Runs the update check at startup and removes leftover files under AppFolder. The check asks the
 * API for the latest version without logging in and compares it with SecureOptions.AppVersion. If
 * the server's version is newer, it launches the named updater from AppFolder and does not wait
 * for it. Every failure here is logged and swallowed, so none reaches the caller.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Security;
using Eonevpn.Core.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Eonevpn.Core.Services
{
    /// <summary>
    /// 시작할 때의 업데이트 확인과 프로그램 폴더의 남은 파일 정리.
    /// </summary>
    public class SettingManager
    {
        private readonly string _appName;

        internal string AppFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public SettingManager(string appName)
        {
            _appName = appName;
        }

        /// <summary>
        /// 서버의 최신 버전이 현재 버전보다 높으면 프로그램 폴더의 업데이트 프로그램을 실행한다.
        /// retryCount번까지 시도하고, 실패는 기록만 하고 넘어간다.
        /// </summary>
        public async Task CheckForUpdatesAsync(string updaterName, int retryCount)
        {
            // A retryCount of 0 or less makes no attempt, and attempts follow one another with no
            // delay.
            for (var attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    string latest;
                    using (var client = new AppClient())
                    {
                        // Each attempt creates its own AppClient and disposes it as soon as the
                        // version is read.
                        latest = await client.GetAppVersion();
                    }

                    // System.Version compares numerically, so "1.10.0" is greater than "1.9.0"; a
                    // malformed or missing version string throws and counts as a failed attempt.
                    if (Version.Parse(latest) > Version.Parse(SecureSettings.Options.AppVersion))
                    {
                        LogManager.Instance.Log($"[{_appName}] 새 버전 {latest}: {updaterName} 실행");
                        Process.Start(new ProcessStartInfo(Path.Combine(AppFolder, updaterName + ".exe"))
                        {
                            WorkingDirectory = AppFolder
                        });
                    }
                    // The method returns after the first check that completes, whether or not an
                    // updater was started; only exceptions lead to another attempt.
                    return;
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log($"[{_appName}] 업데이트 확인 실패 ({attempt}/{retryCount}): {ex.Message}");
                }
            }
        }

        // 프로그램 폴더에서 이름이 주어진 파일을 있으면 지운다.
        public void DeleteFiles(string[] fileNames)
        {
            // Missing files are skipped, and each failure is logged for that file alone, so one
            // locked file does not stop the rest.
            foreach (var name in fileNames)
            {
                TryDelete(Path.Combine(AppFolder, name));
            }
        }

        // 프로그램 폴더 아래 folder 안의 파일을 지운다 (includeSubFolders면 하위 폴더의 파일까지).
        public void DeleteCurrentDirectoryFilesSafe(string folder, bool includeSubFolders)
        {
            try
            {
                var path = Path.Combine(AppFolder, folder);
                if (!Directory.Exists(path))
                {
                    return;
                }

                // Only files are removed; the folder and its subfolders are left in place.
                var option = includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var file in Directory.GetFiles(path, "*", option))
                {
                    TryDelete(file);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"[{_appName}] 폴더 정리 실패 {folder}: {ex.Message}");
            }
        }

        private void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"[{_appName}] 파일 삭제 실패 {path}: {ex.Message}");
            }
        }
    }
}
