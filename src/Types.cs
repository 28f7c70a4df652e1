/*
 * Declares the module's own object types as empty structs with a fixed Size, so a pointer to each
 * has a type and sizeof gives its byte count. Example gets zero-filled blocks of these sizes from
 * Module1 and writes fields into them at byte offsets, storing each pointer as a 4-byte int.
 */
using System.Runtime.InteropServices;

// The module's own objects. Each is a block of memory that Module1 reaches through a pointer,
// field by field at byte offsets, so only the size is declared here.
namespace SYTATOR
{
    /// <summary>
    /// Example stores the UIDC2 pointer at offset 4 and the double 10 at offset 8 of this 152-byte
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 152)]
    internal struct Module_FPGA { }

    [StructLayout(LayoutKind.Sequential, Size = 60)]
    internal struct Module_EPROM { }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Module_0 { }

    /// <summary>
    /// Example stores the UIDC2 pointer at offset 4, the same UIDC2 block that the Module_FPGA
    /// points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Module_USB_CPU { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Module_FPGA_USB { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Module_Debug { }

    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct Message_Center { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Parser_USB_CPU { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Parser_EPROM { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Parser_FPGA { }

    /// <summary>
    /// Example puts the Module_USB_CPU pointer at offset 60, the Module_FPGA pointer at 68 and the
    /// Module_EPROM pointer at 76, each as a 4-byte int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 80)]
    internal struct Device_Generic { }
}

namespace SYTATOR.SYN
{
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct SYN_CLR { }
}

namespace USB
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct USBX { }

    [StructLayout(LayoutKind.Sequential, Size = 384)]
    internal struct USB_IDC { }

    /// <summary>
    /// Example stores the CCyUSBDevice pointer at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 608)]
    internal struct UIDC2 { }

    [StructLayout(LayoutKind.Sequential, Size = 3172)]
    internal struct USB_Group { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct USB_DEVICE_INFO { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct USB_DEVICE_INFO1 { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PORT_IO { }
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct MY_LOG { }

[StructLayout(LayoutKind.Sequential, Size = 76)]
internal struct JSYS { }

[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct Common_ENV { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct TP { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct PARA_SETUP { }
