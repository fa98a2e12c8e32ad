using UnityEngine;

namespace BRIBEVEL.Core
{
    /// <summary>
    /// Version of the running build: the store version and the build number sent to the servers.
    /// </summary>
    public static class BuildInfo
    {
        private const string _buildNumber = "1";

        public static string AppVersion
        {
            get { return Application.version; }
        }

        public static string BuildNumber
        {
            get { return _buildNumber; }
        }
    }
}
