using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.Services
{
    // SKELETON: issue 3 fills this in.
    public class SettingManager
    {
        public SettingManager(string appName) { }
        public Task CheckForUpdatesAsync(string updaterName, int retryCount) => throw new NotImplementedException();
        public void DeleteFiles(string[] fileNames) => throw new NotImplementedException();
        public void DeleteCurrentDirectoryFilesSafe(string folder, bool includeSubFolders) => throw new NotImplementedException();
    }
}
