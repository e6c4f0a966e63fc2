/*
 * Reports the current OS, gives the per-platform native folder and executable name, and makes a
 * file executable on Unix-like systems.
 */
using System;
using System.IO;
using System.Runtime.Versioning;

namespace ShalePlugin.Core
{
    public static class ShalePlatform
    {
        /// <summary>
        /// The guard attribute lets the platform analyzer treat code under IsWindows as
        /// Windows-only.
        /// </summary>
        [SupportedOSPlatformGuard("windows")]
        public static bool IsWindows => OperatingSystem.IsWindows();

        [SupportedOSPlatformGuard("macos")]
        public static bool IsMac => OperatingSystem.IsMacOS();

        public static string NativeFolder
        {
            get
            {
                if (IsWindows)
                {
                    return "Win64";
                }
                return IsMac ? "mac" : "linux_x64";
            }
        }

        public static string ExecutableName(string name)
        {
            return IsWindows ? name + ".exe" : name;
        }

        /// <summary>
        /// This does nothing on Windows or for a missing file. Otherwise it adds user, group and
        /// other execute bits when the user execute bit is missing. If that bit is already set,
        /// nothing changes, even when group or other lack it.
        /// </summary>
        public static void EnsureExecutable(string path)
        {
            if (IsWindows || !File.Exists(path))
            {
                return;
            }
            UnixFileMode mode = File.GetUnixFileMode(path);
            if ((mode & UnixFileMode.UserExecute) == 0)
            {
                File.SetUnixFileMode(path, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }
    }
}
