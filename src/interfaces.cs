/*
 * Declares opaque native interface types that managed code handles only through pointers, such as
 * the IUnknown* taken by the action event delegate. None has fields: StructLayout Size reserves
 * eight bytes for each, and NativeCppClass marks each as an unmanaged C++ type, so no member is
 * reachable from managed code.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPUIMode
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public unsafe struct IAIMPUIForm
{
}

/// <summary>
/// AIMP interface basic
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public unsafe struct IUnknown
{
}

/// <summary>
/// AIMP interface representing a UI control
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPUIWinControl
{
}

/// <summary>
/// Public like IAIMPString and IAIMPUIButton, so it may appear in public signatures, while
/// IAIMPTask below stays internal.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public unsafe struct IAIMPTaskOwner
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPTask
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public unsafe struct IAIMPUIButton
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public unsafe struct IAIMPString
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPStream
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPPlugin
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct IAIMPCore
{
}
