/*
 * Defines GPO target kinds, Internet Explorer zone numbers, and a callback that returns a
 * certificate for a host name.
 */
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Management.Windows;

public enum GpoAssignmentTargetType
{
	User,
	Group,
	Computer
}
public delegate X509Certificate2 HostCertificateCreationCallback(string hostName);

public enum InternetExplorerSecurityZone
{
	Intranet = 1,
	TrustedSites = 2,
	Internet = 3,
	RestrictedSites = 4
}
