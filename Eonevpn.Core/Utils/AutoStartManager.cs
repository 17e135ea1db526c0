using System;

namespace Eonevpn.Core.Utils
{
    // SKELETON: issue 3 fills this in.
    public static class AutoStartManager
    {
        public static void RegisterAutoStart(string name) => throw new NotImplementedException();
        public static void UnregisterAutoStart(string name) => throw new NotImplementedException();
    }
}
