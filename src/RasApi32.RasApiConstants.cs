/*
 * Declares interop types for a Win32 RAS phonebook entry: a sequential struct plus the enums and
 * address struct its fields use. The inline string buffers and 4-byte packing fix the struct's
 * native layout. The marshaler copies an instance field by field, so field order and buffer sizes
 * must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace RasApi32.RasApiConstants;

/// <summary>
/// Pack = 4 aligns fields on at most four-byte boundaries, and CharSet.Unicode makes each ByValTStr
/// buffer two bytes per character, so the marshaled size depends on both.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct RasEntryV501
{
    /// <summary>
    /// The Win32 RAS functions read dwSize to tell which structure version they were given, so it
    /// should hold the marshaled size of this struct.
    /// </summary>
    public uint dwSize;
    public RASEO dwfOptions;
    public uint dwCountryID;
    public uint dwCountryCode;
    /// <summary>
    /// SizeConst counts characters including the terminating null, so this buffer holds at most 10
    /// characters, and longer strings are cut off when marshaled.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
    public string szAreaCode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
    public string szLocalPhoneNumber;
    public uint dwAlternateOffset;
    public MRASIPADDR ipaddr;
    public MRASIPADDR ipaddrDns;
    public MRASIPADDR ipaddrDnsAlt;
    public MRASIPADDR ipaddrWins;
    public MRASIPADDR ipaddrWinsAlt;
    public uint dwFrameSize;
    public RasNp dwfNetProtocols;
    public uint dwFramingProtocol;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szScript;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szAutodialDll;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szAutodialFunc;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
    public string szDeviceType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
    public string szDeviceName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    public string szX25PadType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
    public string szX25Address;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
    public string szX25Facilities;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
    public string szX25UserData;
    public uint dwChannels;
    public uint dwReserved1;
    public uint dwReserved2;
    public uint dwSubEntries;
    public uint dwDialMode;
    public uint dwDialExtraPercent;
    public uint dwDialExtraSampleSeconds;
    public uint dwHangUpExtraPercent;
    public uint dwHangUpExtraSampleSeconds;
    public uint dwIdleDisconnectSeconds;
    public RasConnectionType dwType;
    public RasEncryptionType dwEncryptionType;
    public uint dwCustomAuthKey;
    public Guid guidId;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szCustomDialDll;
    public RasVpnStrategy dwVpnStrategy;
    public RASEO2 dwfOptions2;
    public uint dwfOptions3;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szDnsSuffix;
    public uint dwTcpWindowSize;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szPrerequisitePbk;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
    public string szPrerequisiteEntry;
    public uint dwRedialCount;
    public uint dwRedialPause;
}

/// <summary>
/// Flag values combine by bitwise OR, so IPv4 plus IPv6 gives 0x0000000C.
/// </summary>
[Flags]
public enum RasNp : uint
{
    None = 0,
    RASNP_Ip = 0x00000004,
    RASNP_Ipv6 = 0x00000008,
}

public enum RasVpnStrategy : uint
{
    PPTPOnly = 1,
    PPTPwithSSTP = 12,
    L2TPOnly = 3,
    L2TPwithSSTP = 13,
    SSTPOnly = 5,
    IKEv2Only = 7,
    IKEv2withSSTP = 14,
}

/// <summary>
/// The four bytes are laid out in declaration order, so a is the first byte in memory and d the
/// last.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MRASIPADDR
{
    public byte a;
    public byte b;
    public byte c;
    public byte d;
}

public enum RasConnectionType : uint
{
    Phone = 1,
    Vpn = 2,
    Direct = 3,
    Internet = 4,
    Broadband = 5,
}

public enum RasEncryptionType : uint
{
    None = 0,
    Require = 1,
    RequireMax = 2,
    Optional = 3,
}

[Flags]
public enum RASEO : uint
{
    None = 0,
}

[Flags]
public enum RASEO2 : uint
{
    None = 0,
}
