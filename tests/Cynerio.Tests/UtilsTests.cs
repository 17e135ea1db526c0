/*
 * Unit tests for the core date, key-matching and auto-start helpers. Date inputs are built
 * relative to the current local time in yyyy-MM-dd HH:mm:ss form, so the expectations hold
 * whenever the tests run. The auto-start test writes a uniquely named value under the current
 * user's Run registry key and removes it again.
 */
using Eonevpn.Core.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Input;
using Xunit;

namespace Cynerio.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// A negative argument gives a future time: for example, Ago(-1) is this same time
        /// tomorrow.
        /// </summary>
        private static string Ago(double days) => DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");

        [Theory]
        [InlineData(1, null, false)]            // 내일 끝남
        [InlineData(-1, null, true)]            // 어제 끝남
        [InlineData(null, null, true)]          // 종료일 없음
        [InlineData(null, "2099/01/01", true)]  // 읽을 수 없는 날짜
        public void IsExpired_PastOrMissingEndDate(int? daysAhead, string text, bool expired)
        {
            // A number of days picks a generated date that many days ahead; a null picks the raw
            // text instead, which may itself be null.
            Assert.Equal(expired, DateUtils.IsExpired(daysAhead.HasValue ? Ago(-daysAhead.Value) : text));
        }

        [Fact]
        public void DateTexts_FromApiStrings()
        {
            Assert.True(DateUtils.IsNewContent(Ago(2), 3));
            Assert.False(DateUtils.IsNewContent(Ago(4), 3));
            Assert.False(DateUtils.IsNewContent("bad", 3));

            Assert.Equal("2024.03.05", DateUtils.ToFormat("2024-03-05 14:22:00", "yyyy.MM.dd"));
            Assert.Equal("-", DateUtils.ToFormat("", "yyyy-MM-dd"));

            // The end is 12 days, 3 hours and 30 minutes ahead, but a little time passes before
            // GetRemainTime runs. So the minute part is expected as 29, and only the prefix is
            // compared.
            var end = DateTime.Now.AddDays(12).AddHours(3).AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss");
            Assert.Equal("12일 3시간", DateUtils.GetRemainTime(end, false));
            Assert.StartsWith("12일 3시간 29분", DateUtils.GetRemainTime(end, true));
            Assert.Equal("-", DateUtils.GetRemainTime(Ago(1), false));
        }

        /// <summary>
        /// Only the main-row digit key matches a digit, not the numeric keypad key, and keys such
        /// as Enter do not match even when named in the setting.
        /// </summary>
        [Theory]
        [InlineData("Alt + 2", Key.D2, true)]
        [InlineData("Alt + 2", Key.D3, false)]
        [InlineData("Alt + 2", Key.NumPad2, false)]
        [InlineData("Alt + A", Key.A, true)]
        [InlineData("Alt + F5", Key.F5, true)]
        [InlineData("사용 안함", Key.D2, false)]
        [InlineData(null, Key.D2, false)]
        [InlineData("Alt + 44", Key.A, false)]       // 44 == (int)Key.A: 숫자 글이 열거값으로 읽히면 안 됨
        [InlineData("Alt + Enter", Key.Enter, false)]
        public void IsMatchKey_NamesDigitLetterOrFKey(string setting, Key key, bool match)
        {
            Assert.Equal(match, StringUtils.IsMatchKey(setting, key));
        }

        [Fact]
        public void AutoStart_RegistersQuotedExecutable_AndUnregisters()
        {
            var name = "CynerioTest-" + Guid.NewGuid().ToString("N");
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

            AutoStartManager.RegisterAutoStart(name);
            // Read back between register and unregister; Registry.GetValue returns the given
            // default, here null, when the value is absent.
            var value = (string)Registry.GetValue(run, name, null);
            AutoStartManager.UnregisterAutoStart(name);

            Assert.Matches("^\".+\"$", value);
            Assert.True(File.Exists(value.Trim('"')));
            Assert.Null(Registry.GetValue(run, name, null));
            AutoStartManager.UnregisterAutoStart(name); // 없는 값을 지워도 예외 없음
        }
    }
}
