/*
 * Tests a log object that the module builds in raw memory. Each test opens one on a fresh
 * temporary file through OpenLog, drives it with Module1 calls and compares the whole file text
 * afterwards. Internal state is checked by reading ints at fixed byte offsets, so these checks
 * depend on the object's layout.
 */
using System.IO;
using Xunit;
using static Native;

public unsafe class LogTests
{
    /// <summary>
    /// Allocates 20 zeroed bytes from the module's own allocator, constructs the log in them and
    /// opens it on the path; all three tests start from this state.
    /// </summary>
    private static MY_LOG* OpenLog(string path)
    {
        MY_LOG* log = Module1.Construct(New<MY_LOG>(20));
        Module1.Open(log, Text(path));
        return log;
    }

    [Fact]
    public void LogWritesPrefixesTextsAndFormattedValues()
    {
        string path = TempFile();
        MY_LOG* log = OpenLog(path);
        Module1.PushPrefix(log, Text("[a]"));
        Module1.PushPrefix(log, Text("[b] "));
        Module1.LogWrite(log, Text("start\n"));
        Module1.LogPrint(log, -42, Text("%5d|"));
        Module1.LogWrite(log, 4000000000u, Text("%u|"));
        Module1.LogPrint(log, Text("name"), Text("[%s]|"));
        Module1.LogPrint(log, 3.14159, Text("%.2f|"));
        Module1.LogPrint(log, 48879u, Text("%08X|"));
        Module1.LogWrite(log, true, Text("%d\n"));
        // Both prefixes appear in push order only before the first text; "%5d" pads -42 to "
        // -42", "%u" keeps 4000000000 unsigned, "%08X" turns 48879 into "0000BEEF", and true
        // printed with "%d" gives "1".
        Assert.Equal("[a][b] start\n  -42|4000000000|[name]|3.14|0000BEEF|1\n", File.ReadAllText(path));
        Module1.PopPrefix(log);
        Assert.Equal(0, *(int*)(*(int*)((nint)log + 4) + 4));
        Module1.Destruct(log);
    }

    [Fact]
    public void DisabledLogSkipsPrintsAndPrefixesAndEnablesOnlyWithAStream()
    {
        string path = TempFile();
        MY_LOG* log = OpenLog(path);
        Module1.Disable(log);
        Module1.PushPrefix(log, Text("x"));
        Module1.LogPrint(log, 1, Text("%d"));
        Module1.LogWrite(log, Text("y"));
        Assert.Equal(0, *(int*)((nint)log + 8));
        Assert.Equal("", File.ReadAllText(path));

        Module1.Close(log);
        Module1.Enable(log);
        // With the stream closed, Enable leaves bit 0 of the int at offset 12 set.
        Assert.Equal(1, *(int*)((nint)log + 12) & 1);
        Module1.Open(log, Text(path));
        Module1.Enable(log);
        Module1.PopPrefix(log);
        Assert.Equal(0, *(int*)((nint)log + 8));
        Module1.LogPrint(log, 1, Text("%d"));
        Module1.Reopen(log);
        Module1.LogPrint(log, 2, Text("%d"));
        Module1.Close(log);
        Module1.LogPrint(log, 3, Text("%d"));
        // The 1 written before Reopen is still in the file, so reopening does not truncate it.
        Assert.Equal("123", File.ReadAllText(path));
        Module1.Destruct(log);
    }

    [Fact]
    public void DumpsWriteHexLinesIndentedByLevel()
    {
        string path = TempFile();
        MY_LOG* log = OpenLog(path);
        byte* bytes = stackalloc byte[18];
        for (int index = 0; index < 18; index++)
        {
            bytes[index] = (byte)(index * 17);
        }
        uint* words = stackalloc uint[] { 0xDEADBEEF, 1 };
        Module1.debugdump_push_level();
        Module1.LogDump(log, bytes, 18);
        Module1.debugdump_pop_level();
        Module1.debugdump_pop_level();
        Assert.Equal(0, Module1.debugdump_level);
        Module1.LogDump(log, words, 2);
        Module1.LogDump(log, null, (sbyte*)bytes, 18);
        // Bytes index * 17 wrap past 255, so byte 16 is 272 - 256 = 0x10. At level 1 each line is
        // indented two spaces and holds sixteen bytes; words print unindented as eight hex digits,
        // and the dump given a null first argument adds nothing.
        Assert.Equal("  00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF \n  10 21 \nDEADBEEF 00000001 \n", File.ReadAllText(path));

        Module1.Destruct(log);
        Assert.Equal(0, *(int*)log);
        Assert.Equal(0, *(int*)((nint)log + 4));
        Assert.Equal(0, *(int*)((nint)log + 16));
        // Dumping through the destroyed log must return without failing.
        Module1.LogDump(log, bytes, 18);
    }
}
