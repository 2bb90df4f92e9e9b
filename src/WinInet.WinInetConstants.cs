/*
 * Declares WinInet per-connection option identifiers and a union holding one option's value, for
 * reading or setting a connection's proxy settings.
 */
using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace WinInet.WinInetConstants;

internal enum InternetOption : uint
{
	InternetOptionPerConnectionOption = 75
}

/// <summary>
/// All three fields share offset zero, so only the one matching the option's kind holds meaningful
/// data.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct InternetPerConnectionOptionValue
{
	[FieldOffset(0)]
	internal ProxyFlags dwValue;
	[FieldOffset(0)]
	internal nint pszValue;
	[FieldOffset(0)]
	internal FILETIME ftValue;
}

internal enum PerConnectionOptionFlags : int
{
	InternetPerConnectionOptionFlags = 1,
	InternetPerConnectionProxyServer = 2,
	InternetPerConnectionProxyByPass = 3,
	InternetPerConnectionAutoConfigURL = 4
}

[Flags]
public enum ProxyFlags : uint
{
	DirectProxy = 1,
	ManualProxy = 2,
	UseAutoConfigScript = 4,
	AutoProxy = 8
}
