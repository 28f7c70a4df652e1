// Stand-in for the C runtime that the module was linked with: a heap placed below 2^31 so that
// its addresses fit the module's 4-byte fields, FILE streams over FileStream, fprintf for one
// value, and the c_str of a C++ string.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal unsafe static class CRuntime
{
    private const uint ArenaSize = 64 << 20;

    private static readonly object heapLock = new object();

    private static readonly Dictionary<uint, Stack<nint>> freeBlocks = new Dictionary<uint, Stack<nint>>();

    private static readonly HashSet<nint> openStreams = new HashSet<nint>();

    private static nint next;

    private static nint arenaEnd;

    [DllImport("libc", EntryPoint = "mmap", SetLastError = true)]
    private static extern nint mmap(nint address, nuint length, int protection, int flags, int descriptor, nint offset);

    [DllImport("libc", EntryPoint = "munmap", SetLastError = true)]
    private static extern int munmap(nint address, nuint length);

    /// <summary>
    /// Maps one arena at the first free address from 0x10000000 up. The flags are the same on
    /// x86-64 and arm64: PROT_READ | PROT_WRITE, and MAP_PRIVATE | MAP_ANONYMOUS |
    /// MAP_FIXED_NOREPLACE. A kernel that ignores the last flag may place it elsewhere, so the
    /// address is checked.
    /// </summary>
    private static void MapArena()
    {
        for (nint address = 0x10000000; address <= 0x80000000L - ArenaSize; address += 0x10000000)
        {
            nint arena = mmap(address, ArenaSize, 3, 0x22 | 0x100000, -1, 0);
            if (arena == address)
            {
                next = arena;
                arenaEnd = arena + (nint)ArenaSize;
                return;
            }
            if (arena != -1)
            {
                munmap(arena, ArenaSize);
            }
        }
        throw new OutOfMemoryException("No memory below 2^31 for the module's heap.");
    }

    /// <summary>
    /// Each block follows an 8-byte header that keeps its size; a freed block is handed out again
    /// for the next request of that size. The memory is not zeroed.
    /// </summary>
    internal static void* New(uint size)
    {
        uint blockSize = (size + 16) & ~15u;
        lock (heapLock)
        {
            if (freeBlocks.TryGetValue(blockSize, out Stack<nint> blocks) && blocks.Count != 0)
            {
                return (void*)blocks.Pop();
            }
            if (next == 0)
            {
                MapArena();
            }
            if (next + 8 + blockSize > arenaEnd)
            {
                // Once the single 64 MiB arena is used up, this throws OutOfMemoryException, where
                // C++ operator new throws std::bad_alloc; no second arena is mapped.
                throw new OutOfMemoryException("The module's heap is full.");
            }
            *(uint*)next = blockSize;
            next += (nint)(8 + blockSize);
            return (void*)(next - blockSize);
        }
    }

    internal static void Delete(void* block)
    {
        if (block == null)
        {
            return;
        }
        lock (heapLock)
        {
            uint blockSize = *(uint*)((nint)block - 8);
            if (!freeBlocks.TryGetValue(blockSize, out Stack<nint> blocks))
            {
                freeBlocks[blockSize] = blocks = new Stack<nint>();
            }
            // A freed block is kept only for a later request of the same rounded size. It is never
            // merged with its neighbours or returned to the system.
            blocks.Push((nint)block);
        }
    }

    internal static sbyte* CString(std.m* text)
    {
        return (sbyte*)*(int*)text;
    }

    internal static string Text(sbyte* text)
    {
        return text == null ? null : Encoding.Latin1.GetString(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)text));
    }

    /// <summary>
    /// Modes r, w and a, each with + for reading and writing; b and t change nothing here. Returns
    /// null when the mode is not one of those or the file cannot be opened.
    /// </summary>
    internal static _iobuf* Open(sbyte* path, sbyte* mode)
    {
        string modeText = Text(mode) ?? "";
        bool update = modeText.Contains('+');
        FileMode fileMode;
        switch (modeText.Length == 0 ? ' ' : modeText[0])
        {
            case 'r':
                fileMode = FileMode.Open;
                break;
            case 'w':
                fileMode = FileMode.Create;
                break;
            case 'a':
                fileMode = FileMode.OpenOrCreate;
                break;
            default:
                return null;
        }
        FileAccess access = update ? FileAccess.ReadWrite : modeText[0] == 'r' ? FileAccess.Read : FileAccess.Write;
        FileStream file;
        try
        {
            file = new FileStream(Marshal.PtrToStringUTF8((nint)path), fileMode, access, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
        {
            return null;
        }
        // This seeks to the end only once, at open. C's append mode puts every write at the end of
        // the file, even after a seek.
        if (modeText[0] == 'a')
        {
            file.Seek(0, SeekOrigin.End);
        }
        _iobuf* stream = (_iobuf*)New(8);
        *(nint*)stream = GCHandle.ToIntPtr(GCHandle.Alloc(file));
        lock (openStreams)
        {
            openStreams.Add((nint)stream);
        }
        return stream;
    }

    private static FileStream File(_iobuf* stream)
    {
        return (FileStream)GCHandle.FromIntPtr(*(nint*)stream).Target;
    }

    internal static int Close(_iobuf* stream)
    {
        lock (openStreams)
        {
            openStreams.Remove((nint)stream);
        }
        File(stream).Dispose();
        GCHandle.FromIntPtr(*(nint*)stream).Free();
        Delete(stream);
        // This always returns 0. A failing Dispose throws instead, where fclose would return EOF.
        return 0;
    }

    /// <summary>
    /// A null stream flushes every open stream, as in C.
    /// </summary>
    internal static int Flush(_iobuf* stream)
    {
        if (stream == null)
        {
            FlushAll();
        }
        else
        {
            File(stream).Flush();
        }
        return 0;
    }

    internal static void FlushAll()
    {
        lock (openStreams)
        {
            foreach (nint stream in openStreams)
            {
                File((_iobuf*)stream).Flush();
            }
        }
    }

    /// <summary>
    /// Writes the format with its one value; returns the count of bytes written, or -1 for a
    /// null stream.
    /// </summary>
    internal static int Print(_iobuf* stream, sbyte* format, object value)
    {
        if (stream == null)
        {
            return -1;
        }
        byte[] bytes = Encoding.Latin1.GetBytes(Format(Text(format), value));
        File(stream).Write(bytes, 0, bytes.Length);
        return bytes.Length;
    }

    /// <summary>
    /// printf formatting of one int, uint, string or double: flags -+ 0#, a width, a precision
    /// and the conversions d i u x X o c s f e g and %.
    /// </summary>
    internal static string Format(string format, object value)
    {
        StringBuilder output = new StringBuilder();
        for (int index = 0; index < format.Length; index++)
        {
            if (format[index] != '%')
            {
                output.Append(format[index]);
                continue;
            }
            int start = index++;
            string flags = "";
            while (index < format.Length && "-+ 0#".Contains(format[index]))
            {
                flags += format[index++];
            }
            int width = 0;
            while (index < format.Length && char.IsAsciiDigit(format[index]))
            {
                width = width * 10 + format[index++] - '0';
            }
            int precision = -1;
            if (index < format.Length && format[index] == '.')
            {
                precision = 0;
                while (++index < format.Length && char.IsAsciiDigit(format[index]))
                {
                    precision = precision * 10 + format[index] - '0';
                }
            }
            // Length modifiers such as l or h, a * width, and conversions such as p, E or G are
            // not recognised. Their text is copied to the output as it stands, where C's printf
            // would convert them.
            if (index >= format.Length || !"diuxXocsfeg%".Contains(format[index]))
            {
                output.Append(format, start, Math.Min(index + 1, format.Length) - start);
                continue;
            }
            // Every conversion in the format prints the same single value, where C's printf takes
            // the next argument for each one.
            output.Append(Convert(format[index], flags, width, precision, value));
        }
        return output.ToString();
    }

    private static string Convert(char conversion, string flags, int width, int precision, object value)
    {
        long signedValue = value switch { int number => number, uint number => (int)number, double number => (long)number, _ => 0 };
        uint unsignedValue = value switch { int number => (uint)number, uint number => number, double number => (uint)number, _ => 0 };
        double realValue = value switch { double number => number, int number => number, uint number => number, _ => 0 };
        string sign = "";
        string prefix = "";
        string body;
        bool zeroPadding = flags.Contains('0') && precision < 0;
        switch (conversion)
        {
            case '%':
                return "%";
            case 'c':
                body = ((char)(byte)unsignedValue).ToString();
                zeroPadding = false;
                break;
            case 's':
                body = value as string ?? "(null)";
                body = precision >= 0 && precision < body.Length ? body.Substring(0, precision) : body;
                zeroPadding = false;
                break;
            case 'd':
            case 'i':
                sign = signedValue < 0 ? "-" : "";
                body = Digits(Math.Abs(signedValue).ToString(CultureInfo.InvariantCulture), precision);
                break;
            case 'u':
                body = Digits(unsignedValue.ToString(CultureInfo.InvariantCulture), precision);
                break;
            case 'o':
                body = Digits(System.Convert.ToString(unsignedValue, 8), precision);
                prefix = flags.Contains('#') && !body.StartsWith('0') ? "0" : "";
                break;
            case 'x':
            case 'X':
                body = Digits(unsignedValue.ToString(conversion.ToString(), CultureInfo.InvariantCulture), precision);
                prefix = flags.Contains('#') && unsignedValue != 0 ? "0" + conversion : "";
                break;
            default:
                sign = double.IsNegative(realValue) && !double.IsNaN(realValue) ? "-" : "";
                body = Real(Math.Abs(realValue), conversion, precision < 0 ? 6 : precision, flags.Contains('#'));
                zeroPadding = flags.Contains('0') && double.IsFinite(realValue);
                break;
        }
        if (sign.Length == 0 && "dieffg".Contains(conversion))
        {
            sign = flags.Contains('+') ? "+" : flags.Contains(' ') ? " " : "";
        }
        int padding = Math.Max(0, width - sign.Length - prefix.Length - body.Length);
        if (flags.Contains('-'))
        {
            return sign + prefix + body + new string(' ', padding);
        }
        if (zeroPadding)
        {
            return sign + prefix + new string('0', padding) + body;
        }
        return new string(' ', padding) + sign + prefix + body;
    }

    /// <summary>
    /// An integer's digits with at least precision of them; precision 0 prints nothing for 0.
    /// </summary>
    private static string Digits(string digits, int precision)
    {
        if (precision == 0 && digits == "0")
        {
            return "";
        }
        return digits.PadLeft(Math.Max(precision, 0), '0');
    }

    private static string Real(double magnitude, char conversion, int precision, bool alternate)
    {
        if (!double.IsFinite(magnitude))
        {
            return double.IsNaN(magnitude) ? "nan" : "inf";
        }
        if (conversion == 'g')
        {
            int significant = Math.Max(precision, 1);
            string rounded = magnitude.ToString("E" + (significant - 1), CultureInfo.InvariantCulture);
            int exponent = int.Parse(rounded.Substring(rounded.IndexOf('E') + 1), CultureInfo.InvariantCulture);
            string result = exponent < -4 || exponent >= significant ? Real(magnitude, 'e', significant - 1, alternate) : Real(magnitude, 'f', significant - 1 - exponent, alternate);
            int end = result.IndexOf('e') < 0 ? result.Length : result.IndexOf('e');
            string mantissa = result.Substring(0, end);
            if (!alternate && mantissa.Contains('.'))
            {
                mantissa = mantissa.TrimEnd('0').TrimEnd('.');
            }
            return mantissa + result.Substring(end);
        }
        if (conversion == 'e')
        {
            string exponential = magnitude.ToString("E" + precision, CultureInfo.InvariantCulture);
            int split = exponential.IndexOf('E');
            int exponent = int.Parse(exponential.Substring(split + 1), CultureInfo.InvariantCulture);
            string mantissa = exponential.Substring(0, split) + (alternate && precision == 0 ? "." : "");
            return mantissa + (exponent < 0 ? "e-" : "e+") + Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
        }
        return magnitude.ToString("F" + precision, CultureInfo.InvariantCulture) + (alternate && precision == 0 ? "." : "");
    }
}

internal partial class Module1
{
    internal unsafe static int fprintf(_iobuf* stream, sbyte* format, int value)
    {
        return CRuntime.Print(stream, format, value);
    }

    internal unsafe static int fprintf(_iobuf* stream, sbyte* format, uint value)
    {
        return CRuntime.Print(stream, format, value);
    }

    internal unsafe static int fprintf(_iobuf* stream, sbyte* format, sbyte* value)
    {
        return CRuntime.Print(stream, format, CRuntime.Text(value));
    }

    internal unsafe static int fprintf(_iobuf* stream, sbyte* format, double value)
    {
        return CRuntime.Print(stream, format, value);
    }
}
