/*
 * Checks that the settings manager launches the updater program only when the stub API reports a
 * newer version than the configured AppVersion, and that it carries on when the API cannot be
 * reached. Each test builds a temporary program folder whose Updater.exe is really a shell script
 * that creates a marker file. Whether that file appears shows whether the updater was launched.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Cynerio.Tests
{
    public class UpdateTests
    {
        // 실행되면 표시 파일을 남기는 셸 스크립트를 Updater.exe 이름으로 둔 임시 프로그램 폴더
        private static SettingManager ManagerWithUpdater(out string marker)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cynerio-" + Guid.NewGuid().ToString("N"))).FullName;
            marker = Path.Combine(dir, "started");
            var updater = Path.Combine(dir, "Updater.exe");
            File.WriteAllText(updater, "#!/bin/sh\ntouch \"" + marker + "\"\n");
            // The script must be executable to run, which relies on a Unix-like host that has
            // chmod.
            Process.Start("chmod", "+x \"" + updater + "\"").WaitForExit();
            return new SettingManager("CynerioTest") { AppFolder = dir };
        }

        private static bool WaitFor(string file)
        {
            // Polls up to 50 times at 20 ms, about one second in all, because the updater runs as
            // a separate process and may start after the check returns.
            for (var i = 0; i < 50 && !File.Exists(file); i++)
            {
                Thread.Sleep(20);
            }
            return File.Exists(file);
        }

        [Theory]
        [InlineData("0.9.5.0", true)]   // 서버 1.0.0.0이 더 새 버전
        [InlineData("1.0.0.0", false)]
        [InlineData("1.0.10.0", false)] // 현재가 더 새 버전
        public async Task CheckForUpdates_StartsUpdaterOnlyForNewerVersion(string current, bool started)
        {
            var manager = ManagerWithUpdater(out var marker);
            using (TestApi.Start())
            {
                SecureSettings.Options.AppVersion = current;
                await manager.CheckForUpdatesAsync("Updater", 1);
            }

            Assert.Equal(started, WaitFor(marker));
            Directory.Delete(Path.GetDirectoryName(marker), true);
        }

        [Fact]
        public async Task CheckForUpdates_ServerDown_GoesOn()
        {
            var manager = ManagerWithUpdater(out var marker);
            // Points at a free port where no server then listens, so the update check meets a
            // refused connection; AllowedHosts is set by hand because Start is not called.
            TestApi.UseSettings("http://127.0.0.1:" + TestApi.FreePort());
            ApiClientOptions.AllowedHosts = new HashSet<string> { SecureSettings.Options.AdmURL };
            SecureSettings.Options.AppVersion = "0.1.0.0";

            await manager.CheckForUpdatesAsync("Updater", 2);

            Assert.False(WaitFor(marker));
            Directory.Delete(Path.GetDirectoryName(marker), true);
        }
    }
}
