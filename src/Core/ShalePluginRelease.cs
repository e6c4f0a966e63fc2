/*
 * Builds the header value sent with requests as "rhino/major.minor.build" from the assembly
 * version.
 */
using System;

namespace ShalePlugin.Core
{
    public static class ShalePluginRelease
    {
        public const string HeaderName = "X-Shale-Plugin";
        public const int UpgradeRequiredStatusCode = 426;
        public const string UpgradeRequiredMessage = "This version of the Shale plugin is no longer supported. Please update the plugin.";
        private const string Dcc = "rhino";

        public static readonly string HeaderValue = FormatHeaderValue(typeof(ShalePluginRelease).Assembly.GetName().Version);

        public static string FormatHeaderValue(Version version)
        {
            // Version.Build is -1 when the version has only two parts, and Math.Max turns it into
            // 0, so 2.1 becomes "rhino/2.1.0".
            return $"{Dcc}/{Math.Max(version.Major, 0)}.{Math.Max(version.Minor, 0)}.{Math.Max(version.Build, 0)}";
        }
    }
}
