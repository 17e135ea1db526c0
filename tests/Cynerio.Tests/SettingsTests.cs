/*
 * Covers how SecureSettings saves and loads, and SettingManager's startup file cleanup.
 * TestApi.UseSettings re-initialises the process-wide settings, and the first test calls it twice
 * to act like a restart that reads the same file. The saved file is encrypted, so a plain JSON
 * file counts as unreadable and gives defaults.
 */
using Eonevpn.Core.Security;
using Eonevpn.Core.Services;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Cynerio.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Update_SavesEncrypted_LoadReadsBack_RaisesEvent()
        {
            TestApi.UseSettings();
            var file = SecureSettings.FilePath;
            SecureStorage raised = null;
            Action<SecureStorage> handler = s => raised = s;
            SecureSettings.OnSettingsChanged += handler;
            try
            {
                // Update applies the lambda, saves, and raises OnSettingsChanged with the new
                // values. The handler is removed in finally because the event is static.
                SecureSettings.Update(s => { s.AccessToken = "token-secret-1"; s.ConnectKey = "Alt + 2"; s.MemberType = "main"; });
            }
            finally
            {
                SecureSettings.OnSettingsChanged -= handler;
            }

            Assert.Equal("Alt + 2", raised.ConnectKey);
            // The token must not appear as plain UTF-8 text anywhere in the saved bytes.
            Assert.DoesNotContain("token-secret-1", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

            // 다시 시작한 것처럼 새로 초기화하고 같은 파일을 읽는다.
            TestApi.UseSettings();
            // FilePath is set back to the saved file after the reset, so that Load reads what was
            // written above.
            SecureSettings.FilePath = file;
            var loaded = SecureSettings.Load();
            File.Delete(file);

            Assert.Equal("token-secret-1", loaded.AccessToken);
            Assert.Equal("main", loaded.MemberType);
            // DisconnectKey was never set, so it reads back as the default '사용 안함'.
            Assert.Equal("사용 안함", loaded.DisconnectKey);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]  // 읽을 수 없는 파일
        public void Load_WithoutReadableFile_GivesDefaults(bool garbageFile)
        {
            TestApi.UseSettings();
            if (garbageFile)
            {
                // Plain unencrypted JSON cannot be read as a settings file, so Load must fall back
                // to the defaults, exactly as when there is no file.
                File.WriteAllText(SecureSettings.FilePath, "{\"AccessToken\":\"x\"}");
            }

            var loaded = SecureSettings.Load();
            File.Delete(SecureSettings.FilePath);

            Assert.Equal("사용 안함", loaded.ConnectKey);
            Assert.Equal("", loaded.MemberType);
            Assert.Equal("", loaded.AccessToken);
        }

        [Fact]
        public void StartupCleanup_DeletesNamedFilesAndFolderFiles()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cynerio-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Keys", "sub"));
            foreach (var f in new[] { "old.dll", "keep.txt", "Keys/a.key", "Keys/sub/b.key" })
            {
                File.WriteAllText(Path.Combine(dir, f), "x");
            }

            // AppFolder points the manager at the temp folder. A missing file name and a missing
            // folder must be skipped without throwing. 'Keys' with true also empties its
            // subfolder, so only keep.txt is left.
            var manager = new SettingManager("CynerioTest") { AppFolder = dir };
            manager.DeleteFiles(new[] { "old.dll", "missing.dll" });
            manager.DeleteCurrentDirectoryFilesSafe("Keys", true);
            manager.DeleteCurrentDirectoryFilesSafe("NoSuchFolder", true);

            Assert.Equal(new[] { Path.Combine(dir, "keep.txt") }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
            Directory.Delete(dir, true);
        }
    }
}
