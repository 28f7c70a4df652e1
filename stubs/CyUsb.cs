// Stand-in for the USB device library (CCyUSBDevice and DeviceIoControl on its handle) and for
// the device itself, which is not rebuilt: one device that keeps 65536 words and a stream of
// bytes, and records every command it receives. Tests may read the record and fill the words and
// the stream.
using System.Collections.Generic;

internal unsafe static class CyUsb
{
    /// <summary>
    /// The stand-in's own control codes. A command packet is five words: command, three words the
    /// device ignores, value. A read request is an address and a count; a control request is
    /// request, wValue, wIndex; a stream read has no input.
    /// </summary>
    internal const uint CommandCode = 1;

    internal const uint ReadCode = 2;

    internal const uint ControlCode = 3;

    internal const uint StreamCode = 4;

    internal static readonly UsbDevice[] Devices = { new UsbDevice() };

    internal static CCyUSBDevice* Construct(CCyUSBDevice* self, int open)
    {
        new System.Span<byte>(self, 2424).Clear();
        if (open != 0)
        {
            Open(self, 0);
        }
        return self;
    }

    internal static byte DeviceCount()
    {
        return (byte)Devices.Length;
    }

    /// <summary>
    /// A device's handle is its index plus one, kept at offset 2420.
    /// </summary>
    internal static bool Open(CCyUSBDevice* self, byte index)
    {
        if (index >= Devices.Length)
        {
            return false;
        }
        *(int*)((nint)self + 2420) = index + 1;
        return true;
    }

    internal static void Close(CCyUSBDevice* self)
    {
        *(int*)((nint)self + 2420) = 0;
    }

    /// <summary>
    /// Returns 0 for a handle that names no device or a code it does not know, else 1.
    /// </summary>
    internal static int IoControl(void* handle, uint controlCode, void* inBuffer, uint inSize, void* outBuffer, uint outSize, uint* bytesReturned)
    {
        int index = (int)(nint)handle - 1;
        if (index < 0 || index >= Devices.Length)
        {
            return 0;
        }
        UsbDevice device = Devices[index];
        uint* input = (uint*)inBuffer;
        uint returned = 0;
        lock (device)
        {
            switch (controlCode)
            {
                case CommandCode:
                    device.Words[(ushort)input[0]] = input[4];
                    device.Commands.Add((input[0], input[4]));
                    break;
                case ReadCode:
                    for (; returned < input[1] * 4 && returned < outSize; returned += 4)
                    {
                        *(uint*)((nint)outBuffer + returned) = device.Words[(ushort)(input[0] + returned / 4)];
                    }
                    break;
                case ControlCode:
                    if (input[0] == 160)
                    {
                        device.Words[(ushort)input[1]] = input[2];
                    }
                    *(uint*)outBuffer = device.Words[(ushort)input[1]];
                    returned = 4;
                    break;
                case StreamCode:
                    for (; returned < outSize; returned++)
                    {
                        *(byte*)((nint)outBuffer + returned) = device.Stream.Count != 0 ? device.Stream.Dequeue() : (byte)0;
                    }
                    break;
                default:
                    return 0;
            }
        }
        if (bytesReturned != null)
        {
            *bytesReturned = returned;
        }
        return 1;
    }
}

internal class UsbDevice
{
    internal readonly uint[] Words = new uint[65536];

    internal readonly Queue<byte> Stream = new Queue<byte>();

    internal readonly List<(uint Command, uint Value)> Commands = new List<(uint Command, uint Value)>();
}
