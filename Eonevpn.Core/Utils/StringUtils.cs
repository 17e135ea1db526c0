using System.Windows.Input;

namespace Eonevpn.Core.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// 저장된 단축키 글("Alt + 2", "Alt + A", "Alt + F5")의 마지막 키가 key와 같으면 true.
        /// "사용 안함", null, 알 수 없는 글은 어떤 키와도 맞지 않는다.
        /// </summary>
        public static bool IsMatchKey(string setting, Key key)
        {
            if (string.IsNullOrWhiteSpace(setting))
            {
                return false;
            }

            var parts = setting.Split('+');
            var name = parts[parts.Length - 1].Trim().ToUpperInvariant();
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9')
            {
                return key == Key.D0 + (name[0] - '0');
            }
            if (name.Length == 1 && name[0] >= 'A' && name[0] <= 'Z')
            {
                return key == Key.A + (name[0] - 'A');
            }
            if (name.Length > 1 && name[0] == 'F' && int.TryParse(name.Substring(1), out var number) && number >= 1 && number <= 24)
            {
                return key == Key.F1 + (number - 1);
            }
            return false;
        }
    }
}
