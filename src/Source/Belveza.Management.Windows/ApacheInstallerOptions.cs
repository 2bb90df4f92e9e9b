/*
 * Settings for installing Apache, with defaults of C:\Apache24, service Apache2.4, port 80, Win64
 * and a fixed downloads page; architecture may be null.
 */
using System;

namespace Belveza.Management.Windows
{
    public sealed class ApacheInstallerOptions
    {
        public string InstallPath { get; set; } = @"C:\Apache24";

        public string ServiceName { get; set; } = "Apache2.4";

        public int ListenPort { get; set; } = 80;

        public string? Architecture { get; set; } = "Win64";

        public Uri DownloadsPageUri { get; set; } = new Uri("https://www.apachelounge.com/download/");
    }
}
