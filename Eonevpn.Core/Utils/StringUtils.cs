using System;
using System.Windows.Input;

namespace Eonevpn.Core.Utils
{
    // SKELETON: issue 3 fills this in.
    public static class StringUtils
    {
        public static bool IsMatchKey(string setting, Key key) => throw new NotImplementedException();
    }
}
