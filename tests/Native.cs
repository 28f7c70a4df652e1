using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Low memory for the module's objects and strings, as the module gets it, and the stand-in
/// device wired to a USB interface.
/// </summary>
internal static unsafe class Native
{
    internal static UsbDevice Device => CyUsb.Devices[0];

    internal static T* New<T>(uint size) where T : unmanaged
    {
        return (T*)Module1.memset(Module1.@new(size), 0, size);
    }

    internal static sbyte* Text(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
        sbyte* copy = (sbyte*)Module1.@new((uint)bytes.Length);
        Marshal.Copy(bytes, 0, (nint)copy, bytes.Length);
        return copy;
    }

    internal static string Read(void* text)
    {
        return Marshal.PtrToStringUTF8((nint)text);
    }

    internal static string Read(void* self, int offset)
    {
        return Read((void*)*(int*)((nint)self + offset));
    }

    internal static string TempFile()
    {
        return Path.Combine(Directory.CreateTempSubdirectory().FullName, "module.log");
    }

    /// <summary>
    /// A UIDC2 whose CCyUSBDevice, at offset 4, is open on the stand-in device; the device's
    /// record of commands starts empty.
    /// </summary>
    internal static USB.UIDC2* Interface()
    {
        CCyUSBDevice* device = New<CCyUSBDevice>(2424);
        Module1.Construct(device, null, default, 1);
        USB.UIDC2* usb = New<USB.UIDC2>(608);
        *(int*)((nint)usb + 4) = (int)device;
        Device.Commands.Clear();
        return usb;
    }
}
