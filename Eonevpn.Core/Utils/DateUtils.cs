using System;
using System.Globalization;

namespace Eonevpn.Core.Utils
{
    /// <summary>
    /// API 날짜 문자열("yyyy-MM-dd HH:mm:ss", 현지 시각)을 다루는 도우미.
    /// </summary>
    public static class DateUtils
    {
        private const string ApiFormat = "yyyy-MM-dd HH:mm:ss";

        // 등록일이 최근 days일 안이면 새 글
        public static bool IsNewContent(string regDate, int days)
        {
            return TryParse(regDate, out var date) && date > DateTime.Now.AddDays(-days);
        }

        // 읽을 수 없는 날짜는 "-"
        public static string ToFormat(string date, string format)
        {
            return TryParse(date, out var value) ? value.ToString(format, CultureInfo.InvariantCulture) : "-";
        }

        // 종료일이 지났거나 없으면(읽을 수 없으면) 만료: 화면은 "-"와 신청 버튼을 보인다.
        public static bool IsExpired(string endDate)
        {
            return !TryParse(endDate, out var date) || date <= DateTime.Now;
        }

        // 남은 시간 "12일 3시간" (withSeconds면 "12일 3시간 5분 10초"); 만료/읽을 수 없으면 "-"
        public static string GetRemainTime(string endDate, bool withSeconds)
        {
            if (!TryParse(endDate, out var date) || date <= DateTime.Now)
            {
                return "-";
            }

            var remain = date - DateTime.Now;
            var text = $"{remain.Days}일 {remain.Hours}시간";
            return withSeconds ? $"{text} {remain.Minutes}분 {remain.Seconds}초" : text;
        }

        private static bool TryParse(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, ApiFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date);
        }
    }
}
