/*
 * Declares further opaque native types for the plugin host, from a 16-byte GUID and a 32-byte
 * Plugin to 24-byte event, hook, options-frame and task records, plus two callback delegate
 * signatures. Every struct here has no fields and a fixed Size, so managed code can pass these
 * values and know their size but cannot read inside them. The delegates are the only declarations
 * in this file that spell out their arguments.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// UnsafeValueType flags a value type holding a native buffer that could overrun, and no other
/// struct in this file carries it.
/// </summary>
[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 16)]
unsafe struct _GUID
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal unsafe struct Plugin
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeRegion
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeCell
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeSlot
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeTuple
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeFrame
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct NativeSpan
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeToken
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeTicket
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeCookie
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeAnchor
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeMarker
{
}

/// <summary>
/// Four bytes, matching the Win32 tag struct behind HWND; window handles travel as HWND__*
/// pointers.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal unsafe struct HWND__
{
}

/// <summary>
/// Sixteen bytes fits the two pointers of the Win32 structure on a 64-bit build, one to the
/// exception record and one to the thread context.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct _EXCEPTION_POINTERS
{
}

namespace CrtImplementationDetails
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal unsafe struct LanguageSupport
    {
    }
}

namespace aimp_dotnet_sdk.actions
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct AimpActionEvent
    {
    }

    /// <summary>
    /// The only argument points to the opaque IUnknown declared in src/interfaces.cs, so a handler
    /// cannot read its contents from managed code.
    /// </summary>
    public unsafe delegate void AimpActionEventDelegate(global::IUnknown* data);
}

namespace aimp_dotnet_sdk.gui.events
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct AimpUIChangeEvent
    {
    }
}

namespace aimp_dotnet_sdk.messageDispatcher
{
    /// <summary>
    /// AMessage and AParam1 arrive as plain values, while AParam2 is an untyped pointer whose
    /// target the handler must work out from the message value.
    /// </summary>
    public unsafe delegate void AimpCoreMessageEventDelegate(uint AMessage, int AParam1, void* AParam2);

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct AimpMessageHook
    {
    }
}

namespace aimp_dotnet_sdk.optionsDialog
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct AimpOptionsDialogFrame
    {
    }
}

namespace aimp_dotnet_sdk.threading
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct AimpTask
    {
    }
}
