/*
 * Describes one IIS site binding, with the protocol defaulting to http.
 */
using System.Globalization;

namespace Belveza.Management.Windows;

public sealed class IisSiteBinding
{
    public string HostName { get; set; } = string.Empty;
    public int Port { get; set; }
    public bool IsSsl { get; set; }
    public string Protocol { get; set; } = "http";
    /// <summary>
    /// Port 443 and host example.org give "*:443:example.org"; an empty host gives "*:443:".
    /// </summary>
    public string BindingInformation => string.Format(CultureInfo.InvariantCulture, "*:{0}:{1}", Port, HostName);
}
