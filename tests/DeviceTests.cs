/*
 * Tests Module1 against native structs built in unmanaged memory by the Native helpers (New,
 * Interface, Text, Read), with pointers and values placed at fixed byte offsets. Each test calls
 * Module1 functions and then checks the (address, value) pairs logged in Device.Commands, or the
 * words in Device.Words that reads come from. Most tests expect a log holding only their own
 * writes.
 */
using System.Linq;
using Xunit;
using static Native;

public unsafe class DeviceTests
{
    /// <summary>
    /// Allocates a 152-byte FPGA module, puts the interface pointer as a 32-bit int at offset 4 and
    /// stores the double 10 at offset 8.
    /// </summary>
    private static SYTATOR.Module_FPGA* Fpga(USB.UIDC2* usb)
    {
        SYTATOR.Module_FPGA* fpga = New<SYTATOR.Module_FPGA>(152);
        *(int*)((nint)fpga + 4) = (int)usb;
        *(double*)((nint)fpga + 8) = 10;
        return fpga;
    }

    /// <summary>
    /// Keeps only the value half of each logged command, after dropping the first skip entries.
    /// </summary>
    private static uint[] Values(int skip = 0)
    {
        return Device.Commands.Skip(skip).Select(command => command.Value).ToArray();
    }

    [Fact]
    public void ParseCommandDispatchesToTheThreeParsers()
    {
        USB.UIDC2* usb = Interface();
        SYTATOR.Module_USB_CPU* cpu = New<SYTATOR.Module_USB_CPU>(8);
        *(int*)((nint)cpu + 4) = (int)usb;
        SYTATOR.Module_EPROM* eprom = New<SYTATOR.Module_EPROM>(60);
        // The device holds three parser slots at offsets 56, 64 and 72, with each module pointer 4
        // bytes into its slot; the direct Parse calls below cast these slot addresses.
        SYTATOR.Device_Generic* device = New<SYTATOR.Device_Generic>(80);
        *(int*)((nint)device + 56 + 4) = (int)cpu;
        *(int*)((nint)device + 64 + 4) = (int)Fpga(usb);
        *(int*)((nint)device + 72 + 4) = (int)eprom;

        Assert.Equal(1, Module1.ParseCommand(device, Text("USB_CPU 5 9")));
        Assert.Equal(1, Module1.ParseCommand(device, Text("EPROM 2 SERIAL7")));
        Assert.Equal(1, Module1.ParseCommand(device, Text("FPGA 17 2")));
        // Only the USB_CPU and FPGA lines reach the log; the EPROM line stores its text instead.
        Assert.Equal(new (uint, uint)[] { (5, 9), (17, 2) }, Device.Commands);
        Assert.Equal("SERIAL7", Read(Module1.GetText2(eprom)));
        // Unknown keywords, a longer word that starts with FPGA and an empty line give 0, while a
        // missing FPGA value gives -1.
        Assert.Equal(0, Module1.ParseCommand(device, Text("HELLO")));
        Assert.Equal(0, Module1.ParseCommand(device, Text("FPGAX 1 2")));
        Assert.Equal(0, Module1.ParseCommand(device, Text("")));
        Assert.Equal(-1, Module1.ParseCommand(device, Text("FPGA 17")));
        Assert.Equal(0, Module1.ParseCommand(device, Text("USB_CPU 5")));
        Assert.Equal(-1, Module1.Parse((SYTATOR.Parser_USB_CPU*)((nint)device + 56), Text("USB_CPU 5")));
        Assert.Equal(-1, Module1.Parse((SYTATOR.Parser_EPROM*)((nint)device + 72), Text("EPROM 5 TEXT")));
        Assert.Equal(-1, Module1.Parse((SYTATOR.Parser_EPROM*)((nint)device + 72), Text("EPROM 1")));
        // Still two entries, so no rejected line logged a command.
        Assert.Equal(2, Device.Commands.Count);
    }

    [Fact]
    public void FrequencyIsWrittenLittleEndianAndReadBack()
    {
        SYTATOR.Module_FPGA* fpga = Fpga(Interface());
        Module1.SetFrequency(fpga, 1000.0);
        // The bytes 0x10, 0x27, 0, 0, read low byte first at addresses 39 to 42, make 0x2710 =
        // 10000.
        Assert.Equal(new (uint, uint)[] { (39, 0x10), (40, 0x27), (41, 0), (42, 0) }, Device.Commands);
        Assert.Equal(1000.0, Module1.GetFrequency(fpga));
    }

    [Fact]
    public void RegisterSettersKeepTheOtherBits()
    {
        SYTATOR.Module_FPGA* fpga = Fpga(Interface());
        Module1.SetEnableA(fpga, true);
        Module1.SetEnableB(fpga, true);
        Module1.SetEnableA(fpga, false);
        Assert.True(Module1.IsEnableB(fpga) && !Module1.IsEnableA(fpga));
        Module1.SetOutput(fpga, 3, true);
        Module1.SetOutput(fpga, 0, true);
        Module1.SetOutput(fpga, 3, false);
        Assert.True(Module1.IsOutput(fpga, 0) && !Module1.IsOutput(fpga, 3));
        Module1.SetCachedRegister(fpga, 10, 0x41);
        Module1.SetMode(fpga, true);
        Assert.True(Module1.IsMode(fpga));
        Module1.SetMode(fpga, false);
        Module1.PulseStrobe(fpga);
        Module1.SetCachedRegister(fpga, 1, 0xC3);
        Module1.PulseReset(fpga);
        Module1.SetSelect(fpga, 6);
        Module1.SetRange(fpga, 9);
        // Each setter writes the whole register: A then B gives 2, 6, and clearing A gives 4.
        // Mode, strobe and reset each add one bit to 0x41 or 0xC3 (0x45, 0xC1, 0xC7). Select 6
        // lands in bits 5 to 7 (0xC3 to 0xE3). SetCachedRegister logs nothing.
        Assert.Equal(new uint[] { 2, 6, 4, 8, 9, 1, 0x45, 0x41, 0xC1, 0x41, 0xC7, 0xC3, 0xE3, 1 }, Values());
    }

    [Fact]
    public void StatusIdAndSlotsGoThroughTheDevice()
    {
        SYTATOR.Module_FPGA* fpga = Fpga(Interface());
        Device.Words[6] = 0x1FF;
        // Only the low byte of word 6 is returned.
        Assert.Equal(0xFFu, Module1.ReadStatus(fpga));
        Device.Words[59] = 0xAB;
        Module1.SetCachedRegister(fpga, 1, 0xF5);
        byte* id = stackalloc byte[8];
        Module1.ReadIdBytes(fpga, id);
        Assert.Equal(Enumerable.Repeat((byte)0xAB, 8), new System.Span<byte>(id, 8).ToArray());
        // The eight reads log 0xF0 to 0xF7: cached 0xF5 keeps its upper bits, and its low three
        // bits take the index 0 to 7.
        Assert.Equal(Enumerable.Range(0xF0, 8).Select(value => (uint)value), Values());

        Device.Commands.Clear();
        Module1.WriteSlot0(fpga, 3, 255);
        Module1.WriteSlot1(fpga, 3, 0);
        Assert.Equal(new uint[] { 3, 0, 0, 0, 4, 0, 3, 255, 2, 2, 6, 2 }, Values());
        Device.Words[58] = 0;
        Assert.Equal(255, Module1.ReadSlot0(fpga, 4));
        Assert.Equal(0u, Device.Commands[^1].Value);
        Assert.Equal(1, Module1.ReadSlot1(fpga, 4));
        Assert.Equal((31u, 2u), Device.Commands[^1]);
    }

    [Fact]
    public void TogglesRunOnlyWhileAllowed()
    {
        SYTATOR.Module_FPGA* fpga = Fpga(Interface());
        Module1.ToggleBit(fpga, 5, 0);
        Module1.ToggleBitRepeat(fpga, 5, 0, 3);
        Module1.ToggleBankBit(fpga, 1, 20, 3);
        Module1.ToggleBankBitRepeat(fpga, 1, 20, 3, 3);
        Assert.Empty(Device.Commands);

        *(byte*)((nint)fpga + 144) = 1;
        // A nonzero byte at offset 144 is what lets the toggles write; three toggles from 0 leave
        // register 5 at 1.
        Module1.ToggleBitRepeat(fpga, 5, 0, 3);
        Assert.Equal(1, Module1.GetCachedRegister(fpga, 5));
        Device.Words[20] = 1;
        Module1.ToggleBankBit(fpga, 1, 20, 3);
        // Toggling bit 3 turns 1 into 9.
        Assert.Equal(9u, Device.Words[20]);
        Module1.ToggleBankBitRepeat(fpga, 0, 20, 3, 2);
        // The first six entries come from the two calls above; each toggle logs (31, 0) and then
        // the new word, so word 20 goes 9, 1, 9.
        Assert.Equal(new (uint, uint)[] { (31, 0), (31, 0), (20, 1), (31, 0), (31, 0), (20, 9) }, Device.Commands.Skip(6));
    }

    [Fact]
    public void SynthesizerSendsValuesAndClockPulses()
    {
        USB.UIDC2* usb = Interface();
        // The synthesizer keeps its interface pointer at offset 0.
        SYTATOR.SYN.SYN_CLR* synth = New<SYTATOR.SYN.SYN_CLR>(20);
        *(int*)synth = (int)usb;
        var pulses = Enumerable.Repeat(new (uint, uint)[] { (273, 1), (273, 0) }, 5).SelectMany(pair => pair);
        Module1.ApplyValue1(synth, 11);
        Module1.ApplyValue2(synth, 12);
        Module1.ApplyValue3(synth, 13);
        Module1.ApplyValue4(synth, 14);
        // Each value goes to its own address from 257 to 260 (for example 11 to 257), followed by
        // five clock pulses on 273.
        Assert.Equal(new[] { 257, 258, 259, 260 }.SelectMany(command => new[] { ((uint)command, (uint)command - 246) }.Concat(pulses)), Device.Commands);

        Device.Commands.Clear();
        Module1.ResetSequence(synth);
        Assert.Equal(new (uint, uint)[] { (272, 1), (272, 0) }.Concat(pulses), Device.Commands);

        Device.Commands.Clear();
        Module1.ReloadRegisters(synth);
        // Reload zeroes the four registers, pulses 272 and then writes back 11 to 14 from the last
        // ApplyValue calls.
        Assert.Equal(new (uint, uint)[] { (257, 0), (258, 0), (259, 0), (260, 0), (272, 1), (272, 0), (257, 11), (258, 12), (259, 13), (260, 14) }.Concat(pulses), Device.Commands);

        Device.Commands.Clear();
        Module1.SetReserved(synth, true);
        Module1.WriteDefaultAddress(synth, 9);
        // SetReserved logs nothing; only the address write to 262 appears.
        Assert.Equal(new (uint, uint)[] { (262, 9) }, Device.Commands);
    }
}
