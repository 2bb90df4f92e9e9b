using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// Provides helpers for installing PHP on Windows and wiring it to IIS or Apache through FastCGI.
    /// </summary>
    public static class PHPInstaller
    {
        /// <summary>
        /// Determines whether the IIS FastCGI module is installed.
        /// </summary>
        /// <returns><see langword="true"/> if IIS lists FastCgiModule.</returns>
        public static bool IsIisFastCgiEnabled()
        {
            EnsureSupportedPlatform();
            string appCmdPath = IISTools.GetAppCmdPath();
            if (!File.Exists(appCmdPath))
            {
                return false;
            }

            IISTools.ProcessResult moduleResult = IISTools.RunProcess(appCmdPath, "list modules /text:name", throwOnError: false);
            return moduleResult.ExitCode == 0 &&
                moduleResult.StandardOutput.IndexOf("FastCgiModule", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnsureSupportedPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                throw new PlatformNotSupportedException("PHP installation is not supported on Linux.");
            }
        }
    }
}
