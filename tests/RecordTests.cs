/*
 * Tests two records built in zeroed memory: the message center and the EPROM module. It covers
 * their setters, appenders and getters, and the byte coding the EPROM applies to buffers in place.
 * It also checks how Destruct releases their strings, expecting the freed pointers at fixed
 * offsets to read zero.
 */
using System.Collections.Generic;
using Xunit;
using static Native;

public unsafe class RecordTests
{
    [Fact]
    public void MessageCenterKeepsEightTextsAndTwoValues()
    {
        SYTATOR.Message_Center* center = Module1.Construct(New<SYTATOR.Message_Center>(44));
        Module1.SetText1(center, Text("1"));
        Module1.SetText2(center, Text("2"));
        Module1.SetText3(center, Text("3"));
        Module1.SetText4(center, Text("4"));
        Module1.SetText5(center, Text("5"));
        Module1.SetText6(center, Text("6"));
        Module1.SetText7(center, Text("7"));
        Module1.SetText8(center, Text("8"));
        Module1.AppendText1(center, Text("a"));
        Module1.AppendText2(center, Text("b"));
        Module1.AppendText3(center, Text("c"));
        Module1.AppendText4(center, Text("d"));
        Module1.AppendText5(center, Text("e"));
        Module1.AppendText6(center, Text("f"));
        Module1.AppendText7(center, Text("g"));
        Module1.AppendText8(center, Text("h"));
        Module1.SetValue1(center, 7);
        Module1.SetValue2(center, 0xFFFFFFFF);
        // Each Append adds to the text its Set stored, so every slot reads as a digit followed by
        // a letter.
        Assert.Equal("1a 2b 3c 4d 5e 6f 7g 8h", string.Join(" ", Read(Module1.GetText1(center)), Read(Module1.GetText2(center)),
            Read(Module1.GetText3(center)), Read(Module1.GetText4(center)), Read(Module1.GetText5(center)),
            Read(Module1.GetText6(center)), Read(Module1.GetText7(center)), Read(Module1.GetText8(center))));
        Assert.Equal(7u, Module1.GetValue1(center));
        Assert.Equal(0xFFFFFFFFu, Module1.GetValue2(center));

        Module1.Destruct(center);
        for (int offset = 4; offset <= 32; offset += 4)
        {
            Assert.Equal(0, *(int*)((nint)center + offset));
        }
    }

    [Fact]
    public void EpromCodingRoundTripsEveryByte()
    {
        SYTATOR.Module_EPROM* eprom = New<SYTATOR.Module_EPROM>(60);
        byte* data = stackalloc byte[256];
        for (int index = 0; index < 256; index++)
        {
            data[index] = (byte)index;
        }
        // The buffer is coded in two calls, 255 bytes and then the last byte, so all 256 values
        // pass through the coding in place.
        Module1.EncodeBytes(eprom, data, 255);
        Module1.EncodeBytes(eprom, data + 255, 1);
        Assert.Equal(new byte[] { 0, 246, 245, 1, 34 }, new[] { data[255], data[245], data[31], data[32], data['A'] });
        Module1.DecodeBytes(eprom, data, 255);
        Module1.DecodeBytes(eprom, data + 255, 1);
        // Decoding with the same split returns every byte to its index, so the coding is
        // one-to-one over all byte values.
        for (int index = 0; index < 256; index++)
        {
            Assert.Equal(index, data[index]);
        }
        // A zero length must leave the buffer untouched.
        Module1.EncodeBytes(eprom, data, 0);
        Assert.Equal(0, data[0]);
    }

    [Fact]
    public void EpromKeepsFieldsAndReleasesOnce()
    {
        SYTATOR.Module_EPROM* eprom = New<SYTATOR.Module_EPROM>(60);
        byte* word = stackalloc byte[] { 0x34, 0x12 };
        Module1.SetWord(eprom, word);
        // SetWord reads its two bytes low first, so { 0x34, 0x12 } gives 0x1234.
        Assert.Equal(0x1234u, Module1.GetWord(eprom));
        for (int round = 0; round < 2; round++)
        {
            Module1.SetText1(eprom, Text("serial" + round));
            Module1.SetText2(eprom, Text("model" + round));
            Module1.SetText3(eprom, Text("date" + round));
            Module1.SetText4(eprom, Text("note" + round));
        }
        // The second round's texts replace the first; text 4 has no getter and is read through the
        // pointer at offset 20.
        Assert.Equal("serial1 model1 date1 note1", string.Join(" ", Read(Module1.GetText1(eprom)), Read(Module1.GetText2(eprom)),
            Read(Module1.GetText3(eprom)), Read(eprom, 20)));

        *(int*)((nint)eprom + 52) = (int)Module1.@new(1000);
        *(int*)((nint)eprom + 56) = (int)Module1.@new(1000);
        Module1.Destruct(eprom);
        // A second Destruct on the same record must not fail; afterwards the pointers at offsets 8
        // and 52 read zero.
        Module1.Destruct(eprom);
        Assert.Equal(0, *(int*)((nint)eprom + 8));
        Assert.Equal(0, *(int*)((nint)eprom + 52));
        // Three new blocks of the freed size must all differ, so no released block is handed out
        // twice.
        Assert.Equal(3, new HashSet<nint> { (nint)Module1.@new(1000), (nint)Module1.@new(1000), (nint)Module1.@new(1000) }.Count);
    }
}
