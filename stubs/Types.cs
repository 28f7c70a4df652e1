// Stand-in: the outside types that Module1 reaches through pointers: the C++ library's (std),
// the C++/CLI support library's (b, kh), the C runtime's and Windows' (_iobuf, _GUID,
// _OVERLAPPED, _EXCEPTION_POINTERS) and the USB device library's (CCyUSBDevice). Only their sizes
// are declared; the fields are read at byte offsets.
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>A string: its first word is the text.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct m { }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception { }

    /// <summary>The message string is at offset 12.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct logic_error { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct runtime_error { }

    /// <summary>Offset 0 is the container proxy, offset 4 the next iterator of that proxy's list.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Iterator_base { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cr { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cs { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ct { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cu { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cv { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cw { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cx { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cy { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct _Lockit { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct co { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct cl { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct cz { }
}

namespace b
{
    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Completed
        }
    }

    /// <summary>Offset 0 points to an 8-byte cell holding the GCHandle of the rooted value.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct kl { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport { }

    internal class ThisModule { }
}

/// <summary>Offset 0 points to an 8-byte cell holding a GCHandle to the message text.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct kh { }

/// <summary>A stream: an 8-byte GCHandle to its FileStream.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _iobuf { }

/// <summary>The device handle is at offset 2420.</summary>
[StructLayout(LayoutKind.Sequential, Size = 2424)]
internal struct CCyUSBDevice { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID { }

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _OVERLAPPED { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS { }

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}
