/*
 * Holds an optional process-wide callback that supplies a certificate when IISTools finds none for
 * a host.
 */
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Management.Windows;

public static class ManagementGlobals
{
    public static HostCertificateCreationCallback? HostCertCreationCallback { get; set; }
}
