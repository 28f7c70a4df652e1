/*
 * Drives the USB interface code against the device in CyUsb.Devices, whose command list, word
 * table and byte queue the tests inspect or fill. Native.Interface gives each test a fresh
 * interface with its device opened at offset 4 and an empty command list. Other tests cover the
 * log stream and text buffer handed to the interface, port bits, pin mapping, and how the group,
 * device-information and device records are released.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static Native;

public unsafe class UsbTests
{
    [Fact]
    public void InterfaceSendsReadsAndTransfersThroughTheDevice()
    {
        USB.UIDC2* usb = Interface();
        USB.USB_IDC* idc = (USB.USB_IDC*)usb;
        string path = TempFile();
        Module1.OpenLogFile(idc, Text(path));
        Module1.OpenLogFile(idc, Text(path));
        Module1.SendCommand(idc, 300, 7);
        Module1.SendCommand(idc, 301, 0xFFFFFFFF);
        Assert.Equal(new (uint, uint)[] { (300, 7), (301, 0xFFFFFFFF) }, Device.Commands);
        Assert.Equal(7u, Device.Words[300]);
        // Each command is logged as address and value in decimal, and 0xFFFFFFFF prints unsigned
        // as 4294967295.
        Assert.Equal("300 7\n301 4294967295\n", File.ReadAllText(path));

        uint* buffer = stackalloc uint[64];
        Module1.ReadDefaultLength(idc, 301, buffer);
        Assert.Equal(0xFFFFFFFFu, buffer[0]);
        // ReadDefaultLength puts the value last sent to 301 in the first word; the last of the 64
        // words reads zero.
        Assert.Equal(0u, buffer[63]);
        Module1.Read(idc, 300, buffer, 1);
        Assert.Equal(7u, buffer[0]);
        Module1.TransferDefault(idc, 500, 77, buffer);
        Assert.Equal(77u, buffer[0]);
        Assert.Equal(77u, Device.Words[500]);

        byte* block = stackalloc byte[1023];
        for (int index = 0; index < 70; index++)
        {
            Device.Stream.Enqueue((byte)(index + 1));
        }
        Module1.ReadData(usb, block);
        Assert.Equal(64, block[63]);
        Module1.ReadBlock((USB.USBX*)usb, block);
        // Of the 70 queued bytes 1 to 70, ReadData takes the first 64 and ReadBlock the remaining
        // six, 65 to 70; the block's last byte stays zero.
        Assert.Equal(new byte[] { 65, 70, 0 }, new[] { block[0], block[5], block[1022] });

        Assert.True(Module1.IsOpen((USB.USBX*)usb));
        Module1.ClearHandles(idc);
        Module1.SendCommand(idc, 302, 1);
        // After ClearHandles, the command to 302 adds no line to the log file.
        Assert.Equal("300 7\n301 4294967295\n", File.ReadAllText(path));
        *(int*)((nint)usb + 4) = 0;
        Assert.False(Module1.IsOpen((USB.USBX*)usb));
    }

    [Fact]
    public void LogStreamAndTextBufferAreHandedIn()
    {
        USB.UIDC2* usb = Interface();
        _iobuf* stream = Module1.MY_LOG_fopen(Text(TempFile()));
        Module1.SetLogFile(usb, stream);
        Assert.Equal((int)stream, *(int*)((nint)usb + 264));
        // With no text buffer at offset 372 yet, the appended "lost" is dropped.
        Module1.AppendText((USB.USB_IDC*)usb, Text("lost"));
        sbyte* text = New<sbyte>(16);
        *(int*)((nint)usb + 372) = (int)text;
        Module1.AppendText((USB.USB_IDC*)usb, Text("ab"));
        Module1.AppendText((USB.USB_IDC*)usb, Text("cd"));
        Assert.Equal("abcd", Read(text));
        Assert.True(Module1.MY_LOG_fopen(null) == null);
        Assert.True(Module1.MY_LOG_fopen(Text("/no/such/folder/x.log")) == null);
    }

    [Fact]
    public void PortsKeepBitsAndPinsMapToPorts()
    {
        USB.UIDC2* usb = Interface();
        Module1.SetOutputWord(usb, 2, 0xF0);
        Module1.SetOutputBit(usb, 2, 0, 1);
        Module1.SetOutputBit(usb, 2, 4, 0);
        Module1.SetPortBit(usb, 2, 3, 1);
        // 0xF0 with bit 0 set is 0xF1, and with bit 4 cleared it is 0xE1; SetPortBit on bit 3 does
        // not reach this word.
        Assert.Equal(0xE1u, Module1.GetOutputWord(usb, 2));
        Assert.Equal(1, Module1.GetOutputBit(usb, 2, 5));
        Assert.Equal(0, Module1.GetOutputBit(usb, 2, 4));
        // The port bit is kept apart at offset 512: setting bit 3 gives 8.
        Assert.Equal(8, *(int*)((nint)usb + 512));
        Assert.Equal(0u, Module1.GetOutputWord(usb, 3));

        var pins = new List<(int, int)>();
        int port = -1, bit = -1;
        foreach (int pin in new[] { 1, 2, 17, 48, 49 })
        {
            Module1.MapPinToPort(usb, pin, &port, &bit);
            pins.Add((port, bit));
        }
        // Pin 49 reports (4, 7) like pin 48; because port and bit are reused across calls, this
        // holds whether the call writes them or leaves them.
        Assert.Equal(new[] { (3, 0), (2, 0), (1, 0), (4, 7), (4, 7) }, pins);
        pins.Clear();
        foreach (int pin in new[] { 1, 2, 3, 17, 51 })
        {
            Module1.MapConnectorPin(usb, pin, &port, &bit);
            pins.Add((port, bit));
        }
        Assert.Equal(new[] { (0, 7), (1, 7), (0, 6), (2, 7), (6, 7) }, pins);
    }

    [Fact]
    public void GroupAndDeviceRecordsReleaseTheirStrings()
    {
        USB.USB_Group* group = New<USB.USB_Group>(3172);
        Module1.AppendName(group, Text("ab"));
        Module1.AppendName(group, Text("cd"));
        // AppendName concatenates into the inline text at offset 2916 instead of replacing it.
        Assert.Equal("abcd", Read((sbyte*)((nint)group + 2916)));
        Module1.strasgn((sbyte**)((nint)group + 2400 + 127 * 4), Text("last"));
        *(int*)((nint)group + 1376) = 9;
        *(int*)((nint)group + 2912) = 3;
        Assert.Equal((nint)group, (nint)Module1.DeletingDestruct(group, 0));
        // With flag 0, DeletingDestruct returns the group and clears slot 127 of the pointer array
        // at 2400, the ints at 1376 and 2912, and the name's first byte.
        Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { *(int*)((nint)group + 2400 + 127 * 4), *(int*)((nint)group + 1376), *(int*)((nint)group + 2912), (int)*(sbyte*)((nint)group + 2916) });
        Module1.DeletingDestruct(group, 1);
        // With flag 1 the block is also freed, so the next allocation of its size gets the same
        // address.
        Assert.Equal((nint)group, (nint)Module1.@new(3172));

        USB.USB_DEVICE_INFO* info = Module1.Construct(New<USB.USB_DEVICE_INFO>(24));
        Module1.strasgn((sbyte**)info, Text("name"));
        Module1.strasgn((sbyte**)((nint)info + 4), Text("serial"));
        Module1.Destruct(info);
        Module1.Destruct(info);
        // A second Destruct must not fail; the 8-byte read covers both the name and serial
        // pointers, which end up zero.
        Assert.Equal(0L, *(long*)info);
        USB.USB_DEVICE_INFO1* info1 = Module1.Construct((USB.USB_DEVICE_INFO1*)Module1.@new(24));
        Assert.Equal(new[] { 0, 1, 1 }, new[] { *(int*)((nint)info1 + 4), *(int*)((nint)info1 + 8), *(int*)((nint)info1 + 12) });
        Module1.strasgn((sbyte**)info1, Text("name"));
        Module1.Destruct(info1);
        Assert.Equal(0, *(int*)info1);
        USB.PORT_IO* portIo = Module1.Construct((USB.PORT_IO*)Module1.@new(8));
        Assert.Equal(new[] { 255, 0 }, new[] { *(int*)portIo, *(int*)((nint)portIo + 4) });
    }

    [Fact]
    public void DeviceOpensClosesAndDeletes()
    {
        CCyUSBDevice* device = (CCyUSBDevice*)Module1.@new(2424);
        Module1.Construct(device, null, default, 1);
        Assert.True(Module1.UsbDeviceHandle(device) != null);
        Assert.False(Module1.Open(device, 5));
        Assert.Equal(1, Module1.DeviceCount(device));
        Assert.Equal((nint)device, (nint)Module1.DeletingDestruct(device, 0));
        Assert.True(Module1.UsbDeviceHandle(device) == null);
        // Once DeletingDestruct with flag 0 has cleared the handle, Open with 0 returns true.
        Assert.True(Module1.Open(device, 0));
        Module1.DeletingDestruct(device, 1);
        Assert.Equal((nint)device, (nint)Module1.@new(2424));
        Module1.Construct(device, null, default, 0);
        Assert.True(Module1.UsbDeviceHandle(device) == null);
    }
}
