using System;

namespace Eonevpn.Core.Utils
{
    // SKELETON: issue 3 fills this in.
    public static class DateUtils
    {
        public static bool IsNewContent(string regDate, int days) => throw new NotImplementedException();
        public static string ToFormat(string date, string format) => throw new NotImplementedException();
        public static bool IsExpired(string endDate) => throw new NotImplementedException();
        public static string GetRemainTime(string endDate, bool withSeconds) => throw new NotImplementedException();
    }
}
