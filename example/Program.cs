// Opens the stand-in device, wires a Device_Generic's three parsers to an FPGA, an EPROM record
// and a USB CPU module on it, runs command lines through ParseCommand, sets a frequency and reads
// it back, and prints the commands the device received.
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe class Example
{
    private static void* New(uint size)
    {
        return Module1.memset(Module1.@new(size), 0, size);
    }

    private static sbyte* Text(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
        sbyte* copy = (sbyte*)New((uint)bytes.Length);
        Marshal.Copy(bytes, 0, (nint)copy, bytes.Length);
        return copy;
    }

    private static void Main(string[] arguments)
    {
        CCyUSBDevice* device = Module1.Construct((CCyUSBDevice*)New(2424), null, default, 1);
        USB.UIDC2* usb = (USB.UIDC2*)New(608);
        *(int*)((nint)usb + 4) = (int)device;
        SYTATOR.Module_FPGA* fpga = (SYTATOR.Module_FPGA*)New(152);
        *(int*)((nint)fpga + 4) = (int)usb;
        *(double*)((nint)fpga + 8) = 10;
        SYTATOR.Module_EPROM* eprom = (SYTATOR.Module_EPROM*)New(60);
        SYTATOR.Module_USB_CPU* cpu = (SYTATOR.Module_USB_CPU*)New(8);
        *(int*)((nint)cpu + 4) = (int)usb;
        SYTATOR.Device_Generic* generic = (SYTATOR.Device_Generic*)New(80);
        *(int*)((nint)generic + 60) = (int)cpu;
        *(int*)((nint)generic + 68) = (int)fpga;
        *(int*)((nint)generic + 76) = (int)eprom;

        string[] commands = arguments.Length != 0 ? arguments : new[] { "USB_CPU 5 9", "EPROM 2 SERIAL7", "FPGA 17 2", "FPGA 17", "HELLO" };
        foreach (string command in commands)
        {
            Console.WriteLine($"{command,-20} -> {Module1.ParseCommand(generic, Text(command))}");
        }
        Console.WriteLine($"EPROM text 2: {Marshal.PtrToStringUTF8((nint)Module1.GetText2(eprom))}");
        Module1.SetFrequency(fpga, 1234.5);
        Console.WriteLine($"frequency: {Module1.GetFrequency(fpga)}");
        Console.WriteLine("device received (command value):");
        foreach ((uint command, uint value) in CyUsb.Devices[0].Commands)
        {
            Console.WriteLine($"  {command} {value}");
        }
    }
}
