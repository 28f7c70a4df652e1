/*
 * Connects managed code to C runtime helpers and to a USB device, and starts and stops the mixed
 * module it belongs to. Native-style objects are reached as raw pointers, with fields at fixed
 * byte offsets. Pointers are kept in 32-bit int fields. Heap strings are owned by the slot that
 * holds them: strasgn fills a slot and string_delete empties it. Device traffic flows from text
 * commands through ParseCommand and the parsers, the FPGA register cache (ayb) or the SYN_CLR line
 * helpers, down to SendCommand and SendPacket, which issue DeviceIoControl on the handle inside
 * the CCyUSBDevice held at offset 4 of a USB_IDC. On load, LoadModule runs Initialize, which
 * counts the domain in aos; on failure it undoes that count and throws a load exception whose text
 * is the last message given to SetTarget.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one fixed address. The first
    /// DomainUnload to get past its Interlocked.Exchange guard sets this to 1, so the exit work
    /// runs once; ClearExitEntered puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitEntered;

    /// <summary>
    /// ClearVtablesState resets this to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress.State vtablesState;

    /// <summary>
    /// ClearDefaultDomainInitialized sets this back to false.
    /// </summary>
    [FixedAddressValueType]
    internal static bool defaultDomainInitialized;

    /// <summary>
    /// ClearNativeState resets this to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress.State nativeState;

    /// <summary>
    /// DomainUnload returns at once while this is 0; ClearModuleInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleInitialized;

    [FixedAddressValueType]
    internal static b.Progress.State perProcessState;

    [FixedAddressValueType]
    internal static b.Progress.State perAppDomainState;

    /// <summary>
    /// Capacity of the app-domain exit table, set to 32 by _initatexit_app_domain together with the
    /// two pointers below.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static b.kl moduleRoot;

    /// <summary>
    /// Start of that table of 32 function pointers, allocated with Marshal.AllocHGlobal by
    /// _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the used entries. It equals the start right after _initatexit_app_domain, which means
    /// the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Every CopyConstruct import binds the same native entry point with the thiscall convention,
    /// so self travels as the this pointer; the overloads differ only in their pointer types.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "CopyConstruct", SetLastError = true)]
    public unsafe static extern std.m* CopyConstruct(std.m* self, std.m* other);

    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "Destruct", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void Destruct(std.m* self);

    /// <summary>
    /// Returns the C string inside the native string object through CRuntime.CString. Both What
    /// overloads use it for the string 12 bytes into an exception object.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public unsafe static sbyte* GetCString(std.m* self)
    {
        return CRuntime.CString(self);
    }

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "CopyConstruct", SetLastError = true)]
    public unsafe static extern std.co* CopyConstruct(std.co* self, std.co* other);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "CopyConstruct", SetLastError = true)]
    public unsafe static extern std.cl* CopyConstruct(std.cl* self, std.cl* other);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "CopyConstruct", SetLastError = true)]
    public unsafe static extern std.cz* CopyConstruct(std.cz* self, std.cz* other);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void strasgn(sbyte** target, sbyte* source)
    {
        // The string the slot already holds is released first; a null source leaves the slot 0.
        string_delete(target);
        // The block is strlen + 1 bytes so the terminator fits: copying "abc" asks @new for 4
        // bytes. The slot then owns that copy, and string_delete frees it later.
        if (source != null)
        {
            *(int*)target = (int)@new(strlen(source) + 1);
            strcpy((sbyte*)*(int*)target, source);
        }
    }

    /// <summary>
    /// Releases a block through CRuntime.Delete, the same call DeleteArray makes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void delete(void* block)
    {
        CRuntime.Delete(block);
    }

    [SuppressUnmanagedCodeSecurity]
    public unsafe static void DeleteArray(void* block)
    {
        CRuntime.Delete(block);
    }

    /// <summary>
    /// Frees the string a slot points to and zeroes the slot. A second call, or a later strasgn on
    /// the same slot, then finds 0 and frees nothing twice. An empty slot is left alone.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void string_delete(sbyte** target)
    {
        if (*(int*)target != 0)
        {
            delete((void*)*(int*)target);
            *(int*)target = 0;
        }
    }

    /// <summary>
    /// Zeroes all 76 bytes, so every string slot inside starts at 0, including the one Reset fills
    /// at offset 52, and strasgn's first string_delete frees nothing.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static JSYS* Construct(JSYS* self)
    {
        memset(self, 0, 76);
        return self;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void Reset(JSYS* self)
    {
        // Keeps the current directory as a string at offset 52.
        IntPtr directory = Marshal.StringToCoTaskMemUTF8(Environment.CurrentDirectory);
        // strasgn copies the UTF-8 text into its own @new block, which is why the CoTaskMem buffer
        // can be freed on the next line.
        strasgn((sbyte**)((nint)self + 52), (sbyte*)directory);
        Marshal.FreeCoTaskMem(directory);
    }

    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "Construct", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern std._Lockit* Construct(std._Lockit* self, int kind);

    [DllImport("msvcp", CallingConvention = CallingConvention.ThisCall, EntryPoint = "Destruct", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void Destruct(std._Lockit* self);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.ThisCall, EntryPoint = "CopyConstruct", SetLastError = true)]
    public unsafe static extern std.exception* CopyConstruct(std.exception* self, std.exception* other);

    [DllImport("msvcrt", CallingConvention = CallingConvention.ThisCall, EntryPoint = "Destruct", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void Destruct(std.exception* self);

    /// <summary>
    /// count is in wide characters, not bytes, as wmemcpy takes it.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "wmemcpy", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void CopyWideChars(char* destination, char* source, uint count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcpy", SetLastError = true)]
    public unsafe static extern sbyte* strcpy(sbyte* destination, sbyte* source);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strlen", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern uint strlen(sbyte* text);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strncmp", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int strncmp(sbyte* left, sbyte* right, uint count);

    /// <summary>
    /// Allocates through CRuntime.New. strasgn, Message_Center, MY_LOG and the handle cells get
    /// their blocks here and give them back through delete or DeleteArray.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void* @new(uint size)
    {
        return CRuntime.New(size);
    }

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcat", SetLastError = true)]
    public unsafe static extern sbyte* strcat(sbyte* destination, sbyte* source);

    [SuppressUnmanagedCodeSecurity]
    public unsafe static int fclose(_iobuf* stream)
    {
        return CRuntime.Close(stream);
    }

    /// <summary>
    /// Every device request in this class comes through here. SendPacket, ReadWords,
    /// ControlTransfer and ReadStream pass the handle from UsbDeviceHandle and a CyUsb control
    /// code, and the call goes on to CyUsb.IoControl.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public unsafe static int DeviceIoControl(void* device, uint controlCode, void* inBuffer, uint inSize, void* outBuffer, uint outSize, uint* bytesReturned, _OVERLAPPED* overlapped)
    {
        return CyUsb.IoControl(device, controlCode, inBuffer, inSize, outBuffer, outSize, bytesReturned);
    }

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memset", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* memset(void* destination, int value, uint count);

    [SuppressUnmanagedCodeSecurity]
    public unsafe static int fflush(_iobuf* stream)
    {
        return CRuntime.Flush(stream);
    }

    /// <summary>
    /// Builds the device object through CyUsb.Construct with self and open.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static CCyUSBDevice* Construct(CCyUSBDevice* self, void* window, _GUID guid, int open)
    {
        return CyUsb.Construct(self, open);
    }

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static void Destruct(CCyUSBDevice* self)
    {
        CyUsb.Close(self);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static byte DeviceCount(CCyUSBDevice* self)
    {
        return CyUsb.DeviceCount();
    }

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static bool Open(CCyUSBDevice* self, byte index)
    {
        return CyUsb.Open(self, index);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static void Close(CCyUSBDevice* self)
    {
        CyUsb.Close(self);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* Allocate(uint size);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static extern PARA_SETUP* Construct(PARA_SETUP* self, sbyte* fileName);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static extern int ReadEntry(PARA_SETUP* self, sbyte* key, sbyte* value);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void Destruct(PARA_SETUP* self);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static extern void Destruct(TP* self);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern sbyte ReadChar(TP* self);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void WriteChar(TP* self, sbyte value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static extern void Close(TP* self);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static extern TP* Construct(TP* self, sbyte* name, uint size, int mode);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern TP* Construct(TP* self, sbyte* name, uint size, uint count, int mode);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "atoi", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int atoi(sbyte* text);

    /// <summary>
    /// Any non-zero value sets the bit and 0 clears it. With *word = 0b1010, bitIndex 0 and value 5
    /// give 0b1011; bitIndex 1 and value 0 give 0b1000.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public unsafe static void set_bit(uint* word, uint bitIndex, uint value)
    {
        if (value != 0)
        {
            *word |= 1u << (int)bitIndex;
        }
        else
        {
            *word &= ~(1u << (int)bitIndex);
        }
    }

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_get_errno", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int _get_errno(int* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_chdir", SetLastError = true)]
    public unsafe static extern int _chdir(sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    public unsafe static _iobuf* fopen(sbyte* path, sbyte* mode)
    {
        return CRuntime.Open(path, mode);
    }

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_getdcwd", SetLastError = true)]
    public unsafe static extern sbyte* _getdcwd(int drive, sbyte* buffer, int length);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_errno", SetLastError = true)]
    public unsafe static extern int* _errno();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcstombs_s", SetLastError = true)]
    public unsafe static extern int wcstombs_s(uint* converted, sbyte* destination, uint size, char* source, uint count);

    /// <summary>
    /// Returns bit bitIndex of word as 0 or 1: for 0b0100 and bitIndex 2 the shift leaves 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static int bit(uint word, uint bitIndex)
    {
        return (int)((word >> (int)bitIndex) & 1);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* _getFiberPtrId();

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_amsg_exit", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int code);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public static extern void __security_init_cookie();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("kernel32", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", SetLastError = true)]
    public static extern void Sleep(uint milliseconds);

    /// <summary>
    /// Hands the message and the cause to ModuleSupport.ThrowLoadException; Initialize calls it
    /// with the text GetTarget returns.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void ThrowModuleLoadException(string message, Exception innerException)
    {
        ModuleSupport.ThrowLoadException(message, innerException);
    }

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowModuleLoadException", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string message);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RaiseModuleLoadFailure", SetLastError = true)]
    public static extern void RaiseModuleLoadFailure();

    /// <summary>
    /// Cleanup uses this when undoing a failed start throws as well, so the start failure and the
    /// cleanup failure are reported together.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        ModuleSupport.ThrowNestedLoadException(innerException, nestedException);
    }

    /// <summary>
    /// InitializeUninitializer registers DomainUnload through here.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleSupport.RegisterUninitializer(handler);
    }

    /// <summary>
    /// Flushes the C runtime streams through CRuntime.FlushAll. UninitializeDefaultDomain calls it
    /// only while apa is set.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void _cexit()
    {
        CRuntime.FlushAll();
    }

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, EntryPoint = "terminate", SetLastError = true)]
    public static extern void terminate();

    /// <summary>
    /// The derived IteratorCopy overloads all end here: the target's words at 0 and 4 are zeroed,
    /// then apn gets the target and the source.
    /// </summary>
    [SpecialName]
    internal unsafe static std._Iterator_base* IteratorCopy(std._Iterator_base* self, std._Iterator_base* _Right)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        apn(self, _Right);
        return self;
    }

    internal unsafe static sbyte* What(std.logic_error* self)
    {
        sbyte* message = GetCString((std.m*)((nint)self + 12));
        return message;
    }

    internal unsafe static sbyte* What(std.runtime_error* self)
    {
        sbyte* message = GetCString((std.m*)((nint)self + 12));
        return message;
    }

    /// <summary>
    /// Builds the JSYS part first, then gives the field at 76, just past the 76 bytes the JSYS
    /// constructor zeroes, its own copy of the directory string at 52. That field must be 0 before
    /// strasgn runs, because strasgn first frees whatever the slot holds.
    /// </summary>
    internal unsafe static Common_ENV* Construct(Common_ENV* self)
    {
        Construct((JSYS*)self);
        Reset((JSYS*)self);
        *(int*)((nint)self + 76) = 0;
        strasgn((sbyte**)((nint)self + 76), (sbyte*)*(int*)((nint)self + 52));
        return self;
    }

    /// <summary>
    /// Frees the string copy at offset 76 and zeroes that slot.
    /// </summary>
    internal unsafe static void Destruct(Common_ENV* self)
    {
        string_delete((sbyte**)((nint)self + 76));
    }

    /// <summary>
    /// The cr, cs, ct and cu destructors forward to another pointer type's destructor. The chains
    /// end at cv, cx or cy, and each of those calls apo on its iterator base; cs, for example, goes
    /// to cw, which goes to cy.
    /// </summary>
    internal unsafe static void Destruct(std.cr* self)
    {
        Destruct((std.cv*)self);
    }

    internal unsafe static void Destruct(std.cs* self)
    {
        Destruct((std.cw*)self);
    }

    internal unsafe static void Destruct(std.ct* self)
    {
        Destruct((std.cx*)self);
    }

    internal unsafe static void Destruct(std.cu* self)
    {
        Destruct((std.cw*)self);
    }

    internal unsafe static void Destruct(std.cv* self)
    {
        apo((std._Iterator_base*)self);
    }

    /// <summary>
    /// cv, cx and cy copy straight through the iterator base; cw goes through cy first.
    /// </summary>
    [SpecialName]
    internal unsafe static std.cv* IteratorCopy(std.cv* self, std.cv* other)
    {
        IteratorCopy((std._Iterator_base*)self, (std._Iterator_base*)other);
        return self;
    }

    internal unsafe static void Destruct(std.cw* self)
    {
        Destruct((std.cy*)self);
    }

    [SpecialName]
    internal unsafe static std.cw* IteratorCopy(std.cw* self, std.cw* other)
    {
        IteratorCopy((std.cy*)self, (std.cy*)other);
        return self;
    }

    internal unsafe static void Destruct(std.cx* self)
    {
        apo((std._Iterator_base*)self);
    }

    [SpecialName]
    internal unsafe static std.cx* IteratorCopy(std.cx* self, std.cx* other)
    {
        IteratorCopy((std._Iterator_base*)self, (std._Iterator_base*)other);
        return self;
    }

    internal unsafe static void Destruct(std.cy* self)
    {
        apo((std._Iterator_base*)self);
    }

    [SpecialName]
    internal unsafe static std.cy* IteratorCopy(std.cy* self, std.cy* other)
    {
        IteratorCopy((std._Iterator_base*)self, (std._Iterator_base*)other);
        return self;
    }

    /// <summary>
    /// The LogWrite overloads forward only. Text, int, uint and bool values go to the matching
    /// LogPrint, and the form with text alone goes to PrintPrefixed.
    /// </summary>
    internal unsafe static void LogWrite(MY_LOG* log, sbyte* value, sbyte* format)
    {
        LogPrint(log, value, format);
    }

    internal unsafe static void Destruct(SYTATOR.Parser_USB_CPU* self)
    {
    }

    internal unsafe static void Destruct(SYTATOR.Parser_FPGA* self)
    {
    }

    internal unsafe static void Destruct(SYTATOR.Parser_EPROM* self)
    {
    }

    /// <summary>
    /// Tries the three parsers held at offsets 56, 72 and 64, in that order, and stops at the first
    /// that returns 1. Only the FPGA parser's result comes back as it is. For "EPROM 2" the EPROM
    /// parser returns -1, the FPGA parser then sees another word, and the result is 0.
    /// </summary>
    internal unsafe static int ParseCommand(SYTATOR.Device_Generic* self, sbyte* command)
    {
        int result;
        if (Parse((SYTATOR.Parser_USB_CPU*)((nint)self + 56), command) == 1)
        {
            result = 1;
        }
        else if (Parse((SYTATOR.Parser_EPROM*)((nint)self + 72), command) == 1)
        {
            result = 1;
        }
        else
        {
            result = Parse((SYTATOR.Parser_FPGA*)((nint)self + 64), command);
        }
        return result;
    }

    internal unsafe static void LogWrite(MY_LOG* log, sbyte* text)
    {
        PrintPrefixed(log, text);
    }

    /// <summary>
    /// WriteAddress turns address 6 into command 262 (256 + 6).
    /// </summary>
    internal unsafe static void WriteDefaultAddress(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        WriteAddress(self, 6u, value);
    }

    internal unsafe static void SetReserved(SYTATOR.SYN.SYN_CLR* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
    }

    internal unsafe static void SetLoadLine(SYTATOR.SYN.SYN_CLR* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        WriteLoadLine(self, state);
    }

    /// <summary>
    /// One pulse on the load line (true, then false) and then five full clock pulses through ary.
    /// The four values are neither changed nor sent again, unlike in ReloadRegisters.
    /// </summary>
    internal unsafe static void ResetSequence(SYTATOR.SYN.SYN_CLR* self)
    {
        SetLoadLine(self, true);
        SetLoadLine(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
    }

    internal unsafe static void ReloadRegisters(SYTATOR.SYN.SYN_CLR* self)
    {
        // The four values are read before the SetValue calls. Each SetValue both sends and stores
        // its argument, so the zeroing below would otherwise overwrite them.
        uint first = (uint)(*(int*)((nint)self + 4));
        uint second = (uint)(*(int*)((nint)self + 8));
        uint third = (uint)(*(int*)((nint)self + 12));
        uint fourth = (uint)(*(int*)((nint)self + 16));
        SetValue1(self, 0u);
        SetValue2(self, 0u);
        SetValue3(self, 0u);
        SetValue4(self, 0u);
        // The load pulse falls between the zeros and the saved values, so the values sent after it
        // are the ones the device sees with the clock pulses.
        SetLoadLine(self, true);
        SetLoadLine(self, false);
        SetValue1(self, first);
        SetValue2(self, second);
        SetValue3(self, third);
        SetValue4(self, fourth);
        // Five clock pulses, the same sequence as PulseClock.
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
    }

    /// <summary>
    /// Five complete clock pulses, each a true followed by a false through ary (command 273), so
    /// the line ends low.
    /// </summary>
    internal unsafe static void PulseClock(SYTATOR.SYN.SYN_CLR* self)
    {
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
    }

    /// <summary>
    /// Sends and stores the value, then gives five clock pulses. ApplyValue3 and ApplyValue4 do the
    /// same with the pulses written out.
    /// </summary>
    internal unsafe static void ApplyValue1(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        SetValue1(self, value);
        PulseClock(self);
    }

    internal unsafe static void ApplyValue2(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        SetValue2(self, value);
        PulseClock(self);
    }

    internal unsafe static void ApplyValue3(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        SetValue3(self, value);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
    }

    internal unsafe static void ApplyValue4(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        SetValue4(self, value);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
        ary(self, true);
        ary(self, false);
    }

    /// <summary>
    /// Reads the handle stored 2420 bytes into the CCyUSBDevice; every DeviceIoControl call here
    /// targets it.
    /// </summary>
    internal unsafe static void* UsbDeviceHandle(CCyUSBDevice* device)
    {
        void* result = (void*)*(int*)((nint)device + 2420);
        return result;
    }

    /// <summary>
    /// Zeroes all six words, including the two string slots at 0 and 4 that Destruct frees. Because
    /// they start at 0, string_delete frees nothing that was never allocated.
    /// </summary>
    internal unsafe static USB.USB_DEVICE_INFO* Construct(USB.USB_DEVICE_INFO* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 20) = 0;
        *(int*)((nint)self + 16) = 0;
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal unsafe static void Destruct(USB.USB_DEVICE_INFO* self)
    {
        string_delete((sbyte**)self);
        string_delete((sbyte**)((nint)self + 4));
        *(int*)((nint)self + 4) = 0;
        *(int*)self = 0;
    }

    /// <summary>
    /// Zeroes the string slot at 0 and the words at 4, 16 and 20, and starts the words at 8 and 12
    /// at 1.
    /// </summary>
    internal unsafe static USB.USB_DEVICE_INFO1* Construct(USB.USB_DEVICE_INFO1* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 20) = 0;
        *(int*)((nint)self + 16) = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 12) = 1;
        *(int*)((nint)self + 8) = 1;
        return self;
    }

    internal unsafe static void Destruct(USB.USB_DEVICE_INFO1* self)
    {
        string_delete((sbyte**)self);
        *(int*)self = 0;
    }

    /// <summary>
    /// After this, SendPacket writes no log line and AppendText appends nothing, because both test
    /// the fields at 264 and 372 for 0.
    /// </summary>
    internal unsafe static void ClearHandles(USB.USB_IDC* self)
    {
        *(int*)((nint)self + 380) = 0;
        *(int*)((nint)self + 376) = 0;
        *(int*)((nint)self + 372) = 0;
        *(int*)((nint)self + 368) = 0;
        *(int*)((nint)self + 364) = 0;
        *(int*)((nint)self + 344) = 0;
        *(int*)((nint)self + 264) = 0;
    }

    /// <summary>
    /// A stream already held at 264 is closed before the new one takes its place. The new file
    /// opens in append mode; a null path or a failed open leaves 264 at 0, which turns logging in
    /// SendPacket off.
    /// </summary>
    internal unsafe static void OpenLogFile(USB.USB_IDC* self, sbyte* path)
    {
        if (*(int*)((nint)self + 264) != 0)
        {
            fclose((_iobuf*)*(int*)((nint)self + 264));
        }
        *(int*)((nint)self + 264) = (int)MY_LOG_fopen(path);
    }

    /// <summary>
    /// Tests bit 0 of the flag word at offset 268.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsOptionEnabled(USB.USB_IDC* self)
    {
        int flag = ((*(int*)((nint)self + 268) & 1) != 0) ? 1 : 0;
        bool result = flag != 0;
        return result;
    }

    /// <summary>
    /// The three middle words of the packet are always -1; only the command and the value change.
    /// SendCommand(usb, 17, 2) sends 17, -1, -1, -1, 2.
    /// </summary>
    internal unsafe static void SendCommand(USB.USB_IDC* self, uint command, uint value)
    {
        SendPacket(self, command, -1, -1, -1, (int)value);
    }

    /// <summary>
    /// Destruct always runs. Bit 0 of flags decides whether the memory also goes back through
    /// delete, and the pointer is returned either way.
    /// </summary>
    internal unsafe static void* DeletingDestruct(CCyUSBDevice* self, uint flags)
    {
        Destruct(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        void* result = self;
        return result;
    }

    /// <summary>
    /// Appends to the buffer at 372 only when one is set; that buffer must have room for the text.
    /// </summary>
    internal unsafe static void AppendText(USB.USB_IDC* self, sbyte* text)
    {
        if (*(int*)((nint)self + 372) != 0)
        {
            strcat((sbyte*)*(int*)((nint)self + 372), text);
        }
    }

    /// <summary>
    /// Without a count, 64 words are read, so buffer must hold 256 bytes.
    /// </summary>
    internal unsafe static void Read(USB.USB_IDC* self, uint address, uint* buffer)
    {
        ReadDefaultLength(self, address, buffer);
    }

    internal unsafe static void ReadDefaultLength(USB.USB_IDC* self, uint address, uint* buffer)
    {
        ReadWords((USB.USBX*)self, address, buffer, 64);
    }

    internal unsafe static void Read(USB.USB_IDC* self, uint address, uint* buffer, int count)
    {
        ReadWords((USB.USBX*)self, address, buffer, count);
    }

    /// <summary>
    /// The request is fixed at 160. The request and value given here become wValue and wIndex of
    /// ControlTransfer.
    /// </summary>
    internal unsafe static void TransferDefault(USB.USB_IDC* self, uint request, uint value, uint* buffer)
    {
        ControlTransfer(self, 160, request, value, buffer);
    }

    /// <summary>
    /// Appends to the name held inline at offset 2916, which Clear empties.
    /// </summary>
    internal unsafe static void AppendName(USB.USB_Group* self, sbyte* text)
    {
        strcat((sbyte*)((nint)self + 2916), text);
    }

    /// <summary>
    /// Empties the name and sets the count at 2912 to 0. Then, for each of the 128 entries, it
    /// frees the string at 2400 + 4 * index and zeroes the matching words in the arrays at 352, 864
    /// and 1376. Entry 5, for example, touches offsets 2420, 372, 884 and 1396.
    /// </summary>
    internal unsafe static void Clear(USB.USB_Group* self)
    {
        *(int*)((nint)self + 2912) = 0;
        *(sbyte*)((nint)self + 2916) = 0;
        int index = 0;
        while (index < 128)
        {
            string_delete((sbyte**)((nint)self + 2400 + index * 4));
            *(int*)((nint)self + 2400 + index * 4) = 0;
            *(int*)((nint)self + 352 + index * 4) = 0;
            *(int*)((nint)self + 864 + index * 4) = 0;
            *(int*)((nint)self + 1376 + index * 4) = 0;
            index++;
        }
    }

    /// <summary>
    /// The device counts as open when the CCyUSBDevice pointer at offset 4 is non-zero, the same
    /// field the DeviceIoControl helpers read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsOpen(USB.USBX* self)
    {
        bool result;
        if (*(int*)((nint)self + 4) != 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Reads 1023 bytes of the data stream into buffer.
    /// </summary>
    internal unsafe static void ReadBlock(USB.USBX* self, byte* buffer)
    {
        ReadStream(self, buffer, 1023);
    }

    /// <summary>
    /// Frees the eight text buffers at 4 through 32 that Construct allocated, and zeroes their
    /// slots.
    /// </summary>
    internal unsafe static void Destruct(SYTATOR.Message_Center* self)
    {
        string_delete((sbyte**)((nint)self + 4));
        string_delete((sbyte**)((nint)self + 8));
        string_delete((sbyte**)((nint)self + 12));
        string_delete((sbyte**)((nint)self + 16));
        string_delete((sbyte**)((nint)self + 20));
        string_delete((sbyte**)((nint)self + 24));
        string_delete((sbyte**)((nint)self + 28));
        string_delete((sbyte**)((nint)self + 32));
    }

    /// <summary>
    /// Each SetText copies into the 256-byte buffer Construct gave that slot, and each AppendText
    /// adds to it. Neither checks length, so the text and its terminator must fit in 256 bytes. The
    /// Get methods return that buffer itself.
    /// </summary>
    internal unsafe static void SetText2(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 8), text);
    }

    internal unsafe static void AppendText2(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 8), text);
    }

    internal unsafe static sbyte* GetText2(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 8);
        return result;
    }

    internal unsafe static void SetText1(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 4), text);
    }

    internal unsafe static void AppendText1(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 4), text);
    }

    internal unsafe static sbyte* GetText1(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 4);
        return result;
    }

    internal unsafe static void SetText3(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 12), text);
    }

    internal unsafe static void AppendText3(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 12), text);
    }

    internal unsafe static sbyte* GetText3(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 12);
        return result;
    }

    internal unsafe static void SetText4(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 16), text);
    }

    internal unsafe static void AppendText4(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 16), text);
    }

    internal unsafe static sbyte* GetText4(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 16);
        return result;
    }

    internal unsafe static void SetText5(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 20), text);
    }

    internal unsafe static void AppendText5(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 20), text);
    }

    internal unsafe static sbyte* GetText5(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 20);
        return result;
    }

    internal unsafe static void SetText6(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 24), text);
    }

    internal unsafe static void AppendText6(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 24), text);
    }

    internal unsafe static sbyte* GetText6(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 24);
        return result;
    }

    internal unsafe static void SetText7(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 28), text);
    }

    internal unsafe static void AppendText7(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 28), text);
    }

    internal unsafe static sbyte* GetText7(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 28);
        return result;
    }

    internal unsafe static void SetText8(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcpy((sbyte*)*(int*)((nint)self + 32), text);
    }

    internal unsafe static void AppendText8(SYTATOR.Message_Center* self, sbyte* text)
    {
        strcat((sbyte*)*(int*)((nint)self + 32), text);
    }

    internal unsafe static sbyte* GetText8(SYTATOR.Message_Center* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 32);
        return result;
    }

    /// <summary>
    /// The two values sit at offsets 36 and 40, after the eight text slots.
    /// </summary>
    internal unsafe static void SetValue1(SYTATOR.Message_Center* self, uint value)
    {
        *(int*)((nint)self + 36) = (int)value;
    }

    internal unsafe static uint GetValue1(SYTATOR.Message_Center* self)
    {
        uint result = (uint)(*(int*)((nint)self + 36));
        return result;
    }

    internal unsafe static void SetValue2(SYTATOR.Message_Center* self, uint value)
    {
        *(int*)((nint)self + 40) = (int)value;
    }

    internal unsafe static uint GetValue2(SYTATOR.Message_Center* self)
    {
        uint result = (uint)(*(int*)((nint)self + 40));
        return result;
    }

    internal unsafe static void LogWrite(MY_LOG* log, int value, sbyte* format)
    {
        LogPrint(log, value, format);
    }

    internal unsafe static void LogWrite(MY_LOG* log, uint value, sbyte* format)
    {
        LogPrint(log, value, format);
    }

    /// <summary>
    /// Replaces the name at offset 8 with a copy of name. The old copy is freed first, and a null
    /// name leaves the slot 0.
    /// </summary>
    internal unsafe static void SetName(SYTATOR.Module_0* self, sbyte* name)
    {
        string_delete((sbyte**)((nint)self + 8));
        strasgn((sbyte**)((nint)self + 8), name);
    }

    internal unsafe static void Destruct(SYTATOR.Module_FPGA_USB* self)
    {
    }

    /// <summary>
    /// Frees the four text copies at 8 to 20 and the blocks at 52 and 56, zeroing each slot so a
    /// repeated call frees nothing a second time.
    /// </summary>
    internal unsafe static void Destruct(SYTATOR.Module_EPROM* self)
    {
        string_delete((sbyte**)((nint)self + 8));
        string_delete((sbyte**)((nint)self + 12));
        string_delete((sbyte**)((nint)self + 16));
        string_delete((sbyte**)((nint)self + 20));
        if (*(int*)((nint)self + 52) != 0)
        {
            delete((void*)*(int*)((nint)self + 52));
            *(int*)((nint)self + 52) = 0;
        }
        if (*(int*)((nint)self + 56) != 0)
        {
            delete((void*)*(int*)((nint)self + 56));
            *(int*)((nint)self + 56) = 0;
        }
    }

    /// <summary>
    /// Rewrites length bytes in place with a one-to-one byte map. 255 becomes 0, 245 to 254 move up
    /// by one, 32 to 244 move down by 31, and 0 to 31 move up by 214, to 214 through 245. For
    /// example, 65 becomes 34 and 10 becomes 224. length is a byte, so one call covers at most 255
    /// bytes.
    /// </summary>
    internal unsafe static void EncodeBytes(SYTATOR.Module_EPROM* self, byte* data, byte length)
    {
        for (short index = 0; index < length; index = (short)(index + 1))
        {
            if (*(byte*)((nint)data + index) == 255)
            {
                *(sbyte*)((nint)data + index) = 0;
                continue;
            }
            if (*(byte*)((nint)data + index) >= 245)
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) + 1);
                continue;
            }
            if (*(byte*)((nint)data + index) >= 32)
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) - 31);
            }
            else
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) + 214);
            }
        }
    }

    /// <summary>
    /// Reverses EncodeBytes exactly. 0 goes back to 255, 246 to 255 move down by one, 214 to 245
    /// move down by 214, and 1 to 213 move up by 31; 34 gives 65 and 224 gives 10 again.
    /// </summary>
    internal unsafe static void DecodeBytes(SYTATOR.Module_EPROM* self, byte* data, byte length)
    {
        for (short index = 0; index < length; index = (short)(index + 1))
        {
            if (*(byte*)((nint)data + index) == 0)
            {
                *(sbyte*)((nint)data + index) = -1;
                continue;
            }
            if (*(byte*)((nint)data + index) >= 246)
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) - 1);
                continue;
            }
            // 245 lands here and becomes 31, which matches the encoding of 31 (31 + 214).
            if (*(byte*)((nint)data + index) >= 214)
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) - 214);
            }
            else
            {
                *(sbyte*)((nint)data + index) = (sbyte)(*(byte*)((nint)data + index) + 31);
            }
        }
    }

    /// <summary>
    /// The four SetText methods replace the copies at 8, 12, 16 and 20. The EPROM parser calls them
    /// with the rest of its command line.
    /// </summary>
    internal unsafe static void SetText1(SYTATOR.Module_EPROM* self, sbyte* text)
    {
        string_delete((sbyte**)((nint)self + 8));
        strasgn((sbyte**)((nint)self + 8), text);
    }

    internal unsafe static void SetText2(SYTATOR.Module_EPROM* self, sbyte* text)
    {
        string_delete((sbyte**)((nint)self + 12));
        strasgn((sbyte**)((nint)self + 12), text);
    }

    internal unsafe static void SetText3(SYTATOR.Module_EPROM* self, sbyte* text)
    {
        string_delete((sbyte**)((nint)self + 16));
        strasgn((sbyte**)((nint)self + 16), text);
    }

    internal unsafe static void SetText4(SYTATOR.Module_EPROM* self, sbyte* text)
    {
        string_delete((sbyte**)((nint)self + 20));
        strasgn((sbyte**)((nint)self + 20), text);
    }

    /// <summary>
    /// Layout: a 32-bit value at 24, eight shorts at 28 to 42, a second value at 44 and a two-byte
    /// word at 48.
    /// </summary>
    internal unsafe static void SetValue1(SYTATOR.Module_EPROM* self, uint value)
    {
        *(int*)((nint)self + 24) = (int)value;
    }

    internal unsafe static void SetShort1(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 28) = value;
    }

    internal unsafe static void SetShort2(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 30) = value;
    }

    internal unsafe static void SetShort3(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 32) = value;
    }

    internal unsafe static void SetShort4(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 34) = value;
    }

    internal unsafe static void SetShort5(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 36) = value;
    }

    internal unsafe static void SetShort6(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 38) = value;
    }

    internal unsafe static void SetShort7(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 40) = value;
    }

    internal unsafe static void SetShort8(SYTATOR.Module_EPROM* self, short value)
    {
        *(short*)((nint)self + 42) = value;
    }

    /// <summary>
    /// Builds the word little-endian from two bytes, so {0x34, 0x12} gives 0x1234; the upper 16
    /// bits end up 0.
    /// </summary>
    internal unsafe static void SetWord(SYTATOR.Module_EPROM* self, byte* bytes)
    {
        *(int*)((nint)self + 48) = *bytes & 0xFF;
        *(int*)((nint)self + 48) = *(int*)((nint)self + 48) + ((*(byte*)((nint)bytes + 1) & 0xFF) << 8);
    }

    internal unsafe static void SetValue2(SYTATOR.Module_EPROM* self, uint value)
    {
        *(int*)((nint)self + 44) = (int)value;
    }

    internal unsafe static sbyte* GetText1(SYTATOR.Module_EPROM* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 8);
        return result;
    }

    internal unsafe static sbyte* GetText2(SYTATOR.Module_EPROM* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 12);
        return result;
    }

    internal unsafe static sbyte* GetText3(SYTATOR.Module_EPROM* self)
    {
        sbyte* result = (sbyte*)*(int*)((nint)self + 16);
        return result;
    }

    internal unsafe static uint GetValue1(SYTATOR.Module_EPROM* self)
    {
        uint result = (uint)(*(int*)((nint)self + 24));
        return result;
    }

    internal unsafe static short GetShort1(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 28);
        return result;
    }

    internal unsafe static short GetShort2(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 30);
        return result;
    }

    internal unsafe static short GetShort3(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 32);
        return result;
    }

    internal unsafe static short GetShort4(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 34);
        return result;
    }

    internal unsafe static short GetShort5(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 36);
        return result;
    }

    internal unsafe static short GetShort6(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 38);
        return result;
    }

    internal unsafe static short GetShort7(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 40);
        return result;
    }

    internal unsafe static short GetShort8(SYTATOR.Module_EPROM* self)
    {
        short result = *(short*)((nint)self + 42);
        return result;
    }

    internal unsafe static uint GetWord(SYTATOR.Module_EPROM* self)
    {
        uint result = (uint)(*(int*)((nint)self + 48));
        return result;
    }

    internal unsafe static uint GetValue2(SYTATOR.Module_EPROM* self)
    {
        uint result = (uint)(*(int*)((nint)self + 44));
        return result;
    }

    internal unsafe static void Destruct(SYTATOR.Module_Debug* self)
    {
    }

    internal unsafe static void Destruct(SYTATOR.Module_USB_CPU* self)
    {
    }

    internal unsafe static void Destruct(SYTATOR.Module_FPGA* self)
    {
    }

    /// <summary>
    /// The cache has one byte per register address, starting at offset 16. axy reads it and ayb
    /// updates it.
    /// </summary>
    internal unsafe static void SetCachedRegister(SYTATOR.Module_FPGA* self, byte index, byte value)
    {
        *(byte*)((nint)self + 16 + index) = value;
    }

    internal unsafe static byte GetCachedRegister(SYTATOR.Module_FPGA* self, byte index)
    {
        byte result = *(byte*)((nint)self + 16 + index);
        return result;
    }

    /// <summary>
    /// Does nothing unless the byte at 144 is non-zero. The old value comes from the cache, not the
    /// device, and the new one is cached and sent. For bit 3, a cached 0x01 becomes 0x09, and a
    /// second call makes it 0x01 again.
    /// </summary>
    internal unsafe static void ToggleBit(SYTATOR.Module_FPGA* self, byte address, byte bitIndex)
    {
        if (*(byte*)((nint)self + 144) != 0)
        {
            byte value = axy(self, address);
            value = (byte)((uint)value ^ (uint)(1 << bitIndex));
            ayb(self, address, value);
        }
    }

    /// <summary>
    /// Each toggle sends one command, so an even count leaves the bit as it started after count
    /// commands.
    /// </summary>
    internal unsafe static void ToggleBitRepeat(SYTATOR.Module_FPGA* self, byte address, byte bitIndex, uint count)
    {
        if (*(byte*)((nint)self + 144) != 0)
        {
            for (int index = 0; (uint)index < count; index++)
            {
                ToggleBit(self, address, bitIndex);
            }
        }
    }

    internal unsafe static void Idle(SYTATOR.Module_FPGA* self)
    {
    }

    /// <summary>
    /// Works like ToggleBit but goes through the banked accessors ReadBankRegister and
    /// WriteBankRegister.
    /// </summary>
    internal unsafe static void ToggleBankBit(SYTATOR.Module_FPGA* self, byte bank, byte address, byte bitIndex)
    {
        // Same gate as ToggleBit. Here, though, the old value is read from the device, because
        // ReadBankRegister uses ReadRegister; the write still updates the cache.
        if (*(byte*)((nint)self + 144) != 0)
        {
            byte value = ReadBankRegister(self, bank, address);
            value = (byte)((uint)value ^ (uint)(1 << (int)bitIndex));
            WriteBankRegister(self, bank, address, value);
        }
    }

    internal unsafe static void ToggleBankBitRepeat(SYTATOR.Module_FPGA* self, byte bank, byte address, byte bitIndex, uint count)
    {
        if (*(byte*)((nint)self + 144) != 0)
        {
            for (int index = 0; (uint)index < count; index++)
            {
                ToggleBankBit(self, bank, address, bitIndex);
            }
        }
    }

    /// <summary>
    /// Bit 1 of register 17. -3 is ~2, so the else branch clears only that bit. SetEnableB does the
    /// same with bit 2, using mask 4 and -5 (~4).
    /// </summary>
    internal unsafe static void SetEnableA(SYTATOR.Module_FPGA* self, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        byte value = axy(self, 17);
        if (enabled)
        {
            value |= 2;
        }
        else
        {
            value = (byte)((int)value & -3);
        }
        ayb(self, 17, value);
    }

    /// <summary>
    /// Reads the cached register, so it reports what this code last wrote, not what the device
    /// holds.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEnableA(SYTATOR.Module_FPGA* self)
    {
        bool result;
        if ((axy(self, 17) & 2) != 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Scales by the factor at offset 8, truncates to a whole number and writes it to registers 39
    /// to 42, low byte first. With a factor of 10 and 1000.5, the raw value 10005 (0x2715) puts
    /// 0x15 in 39, 0x27 in 40 and 0 in 41 and 42.
    /// </summary>
    internal unsafe static void SetFrequency(SYTATOR.Module_FPGA* self, double frequency)
    {
        frequency *= *(double*)((nint)self + 8);
        uint rawValue = (uint)frequency;
        ayb(self, 39, (byte)(rawValue & 0xFFu));
        rawValue >>= 8;
        ayb(self, 40, (byte)(rawValue & 0xFFu));
        rawValue >>= 8;
        ayb(self, 41, (byte)(rawValue & 0xFFu));
        rawValue >>= 8;
        ayb(self, 42, (byte)(rawValue & 0xFFu));
    }

    /// <summary>
    /// Rebuilds the raw value from the cached registers 39 to 42 and divides by the same factor.
    /// The example above reads back as 1000.5, but a fraction lost to truncation does not return:
    /// 1000.55 also reads back as 1000.5.
    /// </summary>
    internal unsafe static double GetFrequency(SYTATOR.Module_FPGA* self)
    {
        uint rawValue = axy(self, 39) & 0xFFu;
        rawValue |= (axy(self, 40) & 0xFFu) << 8;
        rawValue |= (axy(self, 41) & 0xFFu) << 16;
        rawValue |= (axy(self, 42) & 0xFFu) << 24;
        double result = rawValue / *(double*)((nint)self + 8);
        return result;
    }

    internal unsafe static void SetEnableB(SYTATOR.Module_FPGA* self, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        byte value = axy(self, 17);
        if (enabled)
        {
            value |= 4;
        }
        else
        {
            value = (byte)((int)value & -5);
        }
        ayb(self, 17, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEnableB(SYTATOR.Module_FPGA* self)
    {
        bool result;
        if ((axy(self, 17) & 4) != 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Clears and then sets one bit of register 34. Bit 3 with true turns 0x00 into 0x08; bit 3
    /// with false turns 0x0F into 0x07.
    /// </summary>
    internal unsafe static void SetOutput(SYTATOR.Module_FPGA* self, short bitIndex, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        byte value = axy(self, 34);
        value = (byte)((uint)value & ~(1u << (int)bitIndex));
        int flag;
        if (state)
        {
            flag = 1;
        }
        else
        {
            flag = 0;
        }
        value = (byte)((uint)value | ((uint)flag << (int)bitIndex));
        ayb(self, 34, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsOutput(SYTATOR.Module_FPGA* self, short bitIndex)
    {
        bool result;
        if ((axy(self, 34) & (1 << bitIndex)) != 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Bit 2 of register 10 (-5 is ~4). It is always cleared and then set again only when enabled.
    /// </summary>
    internal unsafe static void SetMode(SYTATOR.Module_FPGA* self, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        byte value = axy(self, 10);
        value = (byte)((int)value & -5);
        if (enabled)
        {
            value |= 4;
        }
        ayb(self, 10, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsMode(SYTATOR.Module_FPGA* self)
    {
        bool result;
        if ((axy(self, 10) & 4) != 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Bit 7 of register 10; the other bits keep their cached values.
    /// </summary>
    internal unsafe static void SetStrobe(SYTATOR.Module_FPGA* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        byte value = axy(self, 10);
        if (state)
        {
            ayb(self, 10, (byte)(value | 0x80));
        }
        else
        {
            ayb(self, 10, (byte)(value & 0x7F));
        }
    }

    /// <summary>
    /// Two writes to register 10: bit 7 set, then cleared.
    /// </summary>
    internal unsafe static void PulseStrobe(SYTATOR.Module_FPGA* self)
    {
        byte value = axy(self, 10);
        SetStrobe(self, true);
        SetStrobe(self, false);
    }

    /// <summary>
    /// Raises bit 2 of register 1 and then lowers it, as two separate commands; the other bits keep
    /// their cached values.
    /// </summary>
    internal unsafe static void PulseReset(SYTATOR.Module_FPGA* self)
    {
        byte value = axy(self, 1);
        value |= 4;
        ayb(self, 1, value);
        value = (byte)(value & 0xFFFFFFFBu);
        ayb(self, 1, value);
    }

    /// <summary>
    /// Only bits 4 and 5 of register 1 change. Selection 2 gives 0x20, and selection 6 keeps only
    /// its low two bits, so it gives 0x20 as well.
    /// </summary>
    internal unsafe static void SetSelect(SYTATOR.Module_FPGA* self, byte selection)
    {
        byte value = axy(self, 1);
        value = (byte)(value & 0xFFFFFFCFu);
        value = (byte)(value | ((selection & 3) << 4));
        ayb(self, 1, value);
    }

    /// <summary>
    /// Bits 0 to 2 of register 2; a range of 9 is masked down to 1.
    /// </summary>
    internal unsafe static void SetRange(SYTATOR.Module_FPGA* self, byte range)
    {
        byte value = axy(self, 2);
        value = (byte)(value & 0xFFFFFFF8u);
        value = (byte)(value | (range & 7));
        ayb(self, 2, value);
    }

    /// <summary>
    /// Register 6 read from the device: a byte widened to uint.
    /// </summary>
    internal unsafe static uint ReadStatus(SYTATOR.Module_FPGA* self)
    {
        uint status = ReadRegister(self, 6);
        return status;
    }

    /// <summary>
    /// Steps the low three bits of register 1 from 0 to 7 and reads register 59 from the device
    /// after each step, so buffer needs 8 bytes. Register 1 is left with 7 in those bits, and its
    /// other bits keep their cached values.
    /// </summary>
    internal unsafe static void ReadIdBytes(SYTATOR.Module_FPGA* self, byte* buffer)
    {
        byte selector = axy(self, 1);
        selector = (byte)(selector & 0xFFFFFFF8u);
        for (int index = 0; index < 8; index++)
        {
            ayb(self, 1, selector);
            *(byte*)((nint)buffer + index) = ReadRegister(self, 59);
            selector = (byte)(selector + 1);
        }
    }

    /// <summary>
    /// Puts the slot in register 49 and value + 1 in register 50, picks bank 0 with bit 1 of
    /// register 31, then pulses bit 2 of register 31 0-1-0. ReadSlot0 subtracts the 1 again:
    /// writing 5 stores 6 and reads back 5, and 255 wraps to 0 and reads back 255.
    /// </summary>
    internal unsafe static void WriteSlot0(SYTATOR.Module_FPGA* self, byte slot, byte value)
    {
        ayb(self, 49, slot);
        ayb(self, 50, (byte)(value + 1));
        WriteRegisterBit(self, 31, 1, 0);
        WriteRegisterBit(self, 31, 2, 0);
        WriteRegisterBit(self, 31, 2, 1);
        WriteRegisterBit(self, 31, 2, 0);
    }

    /// <summary>
    /// Selects the slot and bank 0, then reads register 58 from the device.
    /// </summary>
    internal unsafe static byte ReadSlot0(SYTATOR.Module_FPGA* self, byte slot)
    {
        ayb(self, 49, slot);
        WriteRegisterBit(self, 31, 1, 0);
        byte result = (byte)(ReadRegister(self, 58) - 1);
        return result;
    }

    /// <summary>
    /// Bank 1 uses the opposite offset: WriteSlot1 stores value - 1 and ReadSlot1 adds 1, so
    /// writing 10 stores 9 and reads back 10.
    /// </summary>
    internal unsafe static byte ReadSlot1(SYTATOR.Module_FPGA* self, byte slot)
    {
        ayb(self, 49, slot);
        WriteRegisterBit(self, 31, 1, 1);
        byte result = (byte)(ReadRegister(self, 58) + 1);
        return result;
    }

    internal unsafe static void WriteSlot1(SYTATOR.Module_FPGA* self, byte slot, byte value)
    {
        ayb(self, 49, slot);
        ayb(self, 50, (byte)(value - 1));
        WriteRegisterBit(self, 31, 1, 1);
        WriteRegisterBit(self, 31, 2, 0);
        WriteRegisterBit(self, 31, 2, 1);
        WriteRegisterBit(self, 31, 2, 0);
    }

    /// <summary>
    /// Releases the prefix array with DeleteArray, zeroes the depth and the flag word, closes any
    /// open stream and frees the file name, leaving each of those fields 0.
    /// </summary>
    internal unsafe static void Destruct(MY_LOG* log)
    {
        Disable(log);
        if (*(int*)((nint)log + 4) != 0)
        {
            DeleteArray((void*)*(int*)((nint)log + 4));
            *(int*)((nint)log + 4) = 0;
        }
        *(int*)((nint)log + 12) = 0;
        *(int*)((nint)log + 8) = 0;
        if (*(int*)((nint)log + 16) != 0)
        {
            fclose((_iobuf*)*(int*)((nint)log + 16));
        }
        *(int*)((nint)log + 16) = 0;
        string_delete((sbyte**)log);
    }

    /// <summary>
    /// Bit 0 of the flag word at offset 12 is the disable bit; LogPrint, PushPrefix and PopPrefix
    /// all test it.
    /// </summary>
    internal unsafe static void Disable(MY_LOG* log)
    {
        *(int*)((nint)log + 12) |= 1;
    }

    /// <summary>
    /// Clears the disable bit (-2 is ~1) only while a stream is open, so a log with no stream keeps
    /// its bit as it is. Construct leaves the bit clear, so a new log starts enabled.
    /// </summary>
    internal unsafe static void Enable(MY_LOG* log)
    {
        if (*(int*)((nint)log + 16) != 0)
        {
            *(int*)((nint)log + 12) &= -2;
        }
    }

    /// <summary>
    /// Does nothing unless a stream is open. That stream is closed before OpenStream runs.
    /// </summary>
    internal unsafe static void Reopen(MY_LOG* log)
    {
        if (*(int*)((nint)log + 16) != 0)
        {
            fclose((_iobuf*)*(int*)((nint)log + 16));
            // OpenStream opens the same file name again in append mode.
            OpenStream(log);
        }
    }

    /// <summary>
    /// Stores a copy of path as the file name, then opens that file through OpenStream.
    /// </summary>
    internal unsafe static void Open(MY_LOG* log, sbyte* path)
    {
        SetFileName(log, path);
        OpenStream(log);
    }

    /// <summary>
    /// Zeroes the stream field, so the next LogPrint opens the file again by itself.
    /// </summary>
    internal unsafe static void Close(MY_LOG* log)
    {
        if (*(int*)((nint)log + 16) != 0)
        {
            fclose((_iobuf*)*(int*)((nint)log + 16));
            *(int*)((nint)log + 16) = 0;
        }
    }

    /// <summary>
    /// Stores a copy of prefix in the next slot of the array at offset 4 and raises the depth at 8.
    /// The prefix is dropped while the log is disabled or once 255 are held, so slot 255 is never
    /// filled.
    /// </summary>
    internal unsafe static void PushPrefix(MY_LOG* log, sbyte* prefix)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0 && *(int*)((nint)log + 8) < 255)
        {
            strasgn((sbyte**)(*(int*)((nint)log + 4) + *(int*)((nint)log + 8) * 4), prefix);
            *(int*)((nint)log + 8) = *(int*)((nint)log + 8) + 1;
        }
    }

    /// <summary>
    /// Frees the newest prefix and lowers the depth; nothing happens while disabled or at depth 0.
    /// </summary>
    internal unsafe static void PopPrefix(MY_LOG* log)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0 && *(int*)((nint)log + 8) != 0)
        {
            string_delete((sbyte**)(*(int*)((nint)log + 4) + (*(int*)((nint)log + 8) - 1) * 4));
            *(int*)((nint)log + 8) = *(int*)((nint)log + 8) - 1;
        }
    }

    /// <summary>
    /// Skipped while the log is disabled. If no stream is open, OpenStream opens one first. Every
    /// entry is flushed at once, so the file holds it even if the process ends abruptly. The other
    /// LogPrint overloads follow the same steps.
    /// </summary>
    internal unsafe static void LogPrint(MY_LOG* log, uint value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0)
        {
            if (*(int*)((nint)log + 16) == 0)
            {
                OpenStream(log);
            }
            fprintf((_iobuf*)*(int*)((nint)log + 16), format, value);
            fflush((_iobuf*)*(int*)((nint)log + 16));
        }
    }

    internal unsafe static void LogPrint(MY_LOG* log, int value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0)
        {
            if (*(int*)((nint)log + 16) == 0)
            {
                OpenStream(log);
            }
            fprintf((_iobuf*)*(int*)((nint)log + 16), format, value);
            fflush((_iobuf*)*(int*)((nint)log + 16));
        }
    }

    internal unsafe static void LogPrint(MY_LOG* log, sbyte* value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0)
        {
            if (*(int*)((nint)log + 16) == 0)
            {
                OpenStream(log);
            }
            fprintf((_iobuf*)*(int*)((nint)log + 16), format, value);
            fflush((_iobuf*)*(int*)((nint)log + 16));
        }
    }

    internal unsafe static void LogPrint(MY_LOG* log, double value, sbyte* format)
    {
        if ((*(int*)((nint)log + 12) & 1) == 0)
        {
            if (*(int*)((nint)log + 16) == 0)
            {
                OpenStream(log);
            }
            fprintf((_iobuf*)*(int*)((nint)log + 16), format, value);
            fflush((_iobuf*)*(int*)((nint)log + 16));
        }
    }

    /// <summary>
    /// Dumps to the stream at offset 16 without the disable test or the on-demand open that
    /// LogPrint does; with no stream open, nothing is written. The sbyte data is read as unsigned,
    /// so -1 dumps as FF.
    /// </summary>
    internal unsafe static void LogDump(MY_LOG* log, sbyte* data, uint length)
    {
        Dump(log, (_iobuf*)*(int*)((nint)log + 16), (byte*)data, length);
    }

    internal unsafe static void LogDump(MY_LOG* log, byte* data, uint length)
    {
        Dump(log, (_iobuf*)*(int*)((nint)log + 16), data, length);
    }

    /// <summary>
    /// Writes to the given stream instead of the log's own.
    /// </summary>
    internal unsafe static void LogDump(MY_LOG* log, _iobuf* stream, sbyte* data, uint length)
    {
        Dump(log, stream, (byte*)data, length);
    }

    /// <summary>
    /// Word dump, 8 to a line as %08X.
    /// </summary>
    internal unsafe static void LogDump(MY_LOG* log, uint* data, uint length)
    {
        Dump(log, (_iobuf*)*(int*)((nint)log + 16), data, length);
    }

    /// <summary>
    /// Each level indents dump lines by two more spaces. debugdump_pop_level stops at 0, so the
    /// level never goes negative.
    /// </summary>
    internal static void debugdump_push_level()
    {
        debugdump_level++;
    }

    internal static void debugdump_pop_level()
    {
        if (debugdump_level == 0)
        {
            return;
        }
        debugdump_level--;
    }

    internal unsafe static void LogWrite(MY_LOG* log, [MarshalAs(UnmanagedType.U1)] bool value, sbyte* format)
    {
        LogPrint(log, value, format);
    }

    /// <summary>
    /// Same pattern as the CCyUSBDevice version: Destruct, which runs Clear, then delete when bit 0
    /// of flags is set.
    /// </summary>
    internal unsafe static void* DeletingDestruct(USB.USB_Group* self, uint flags)
    {
        Destruct(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        void* result = self;
        return result;
    }

    /// <summary>
    /// Starts with 255 in the first word and 0 in the second.
    /// </summary>
    internal unsafe static USB.PORT_IO* Construct(USB.PORT_IO* self)
    {
        *(int*)self = 255;
        *(int*)((nint)self + 4) = 0;
        return self;
    }

    internal unsafe static void Destruct(USB.UIDC2* self)
    {
    }

    /// <summary>
    /// Stores stream at offset 264 of the USB_IDC part, the stream SendPacket logs to.
    /// </summary>
    internal unsafe static void SetLogFile(USB.UIDC2* self, _iobuf* stream)
    {
        SetLogStream((USB.USB_IDC*)self, stream);
    }

    internal unsafe static void ReadData(USB.UIDC2* self, byte* buffer)
    {
        ReadPacket((USB.USBX*)self, buffer);
    }

    /// <summary>
    /// Each port has an 8-byte entry at 496 + 8 * port. This sets bits of the entry's first word;
    /// the output methods use its second word at +4. Port 2, for example, starts at 512, and its
    /// output word is at 516.
    /// </summary>
    internal unsafe static void SetPortBit(USB.UIDC2* self, uint port, uint bitIndex, uint value)
    {
        set_bit((uint*)((nint)self + 496 + (int)port * 8), bitIndex, value);
    }

    /// <summary>
    /// Returns 0 or 1 from the stored output word; nothing is read from the device.
    /// </summary>
    internal unsafe static int GetOutputBit(USB.UIDC2* self, int port, int bitIndex)
    {
        int result = bit((uint)(*(int*)((nint)self + 496 + port * 8 + 4)), (uint)bitIndex);
        return result;
    }

    internal unsafe static void SetOutputBit(USB.UIDC2* self, int port, int bitIndex, int value)
    {
        set_bit((uint*)((nint)self + 496 + port * 8 + 4), (uint)bitIndex, (uint)value);
    }

    /// <summary>
    /// Odd pins map to ports 3, 1 and 5, and even pins to 2, 0 and 4, in three groups of eight bit
    /// positions. Pin 1 gives port 3, bit 0; pin 2 gives port 2, bit 0; pin 17 gives port 1, bit 0;
    /// pin 48 gives port 4, bit 7. When (pin - 1) / 2 is above 23, port and bitIndex are left as
    /// they were.
    /// </summary>
    internal unsafe static void MapPinToPort(USB.UIDC2* self, int pin, int* port, int* bitIndex)
    {
        // Parity is taken before pin is changed.
        bool isOdd = pin - pin / 2 * 2 != 0;
        pin--;
        pin /= 2;
        if (pin >= 0 && pin <= 7)
        {
            *bitIndex = pin;
            if (isOdd)
            {
                *port = 3;
            }
            else
            {
                *port = 2;
            }
        }
        else if (pin >= 8 && pin <= 15)
        {
            *bitIndex = pin - 8;
            if (isOdd)
            {
                *port = 1;
            }
            else
            {
                *port = 0;
            }
        }
        else if (pin >= 16 && pin <= 23)
        {
            *bitIndex = pin - 16;
            if (isOdd)
            {
                *port = 5;
            }
            else
            {
                *port = 4;
            }
        }
    }

    /// <summary>
    /// Pins up to 50 use ports from 0; higher pins subtract 50 and use ports from 6. Odd pins go to
    /// even ports and even pins to odd ports, eight pins of one parity per port, numbered down from
    /// bit 7. Pin 1 gives port 0, bit 7; pin 3 gives port 0, bit 6; pin 2 gives port 1, bit 7; pin
    /// 17 gives port 2, bit 7; pin 51 gives port 6, bit 7.
    /// </summary>
    internal unsafe static void MapConnectorPin(USB.UIDC2* self, int pin, int* port, int* bitIndex)
    {
        int portOffset;
        if (pin <= 50)
        {
            portOffset = 0;
        }
        else
        {
            portOffset = 6;
            pin -= 50;
        }
        if (pin - pin / 2 * 2 != 0)
        {
            pin >>= 1;
            int group = pin / 8;
            pin -= group * 8;
            *bitIndex = 7 - pin;
            *port = portOffset + group * 2;
        }
        else
        {
            pin--;
            pin >>= 1;
            int group = pin / 8;
            pin -= group * 8;
            *bitIndex = 7 - pin;
            *port = portOffset + group * 2 + 1;
        }
    }

    /// <summary>
    /// Whole-word access to the same stored output word the bit methods use.
    /// </summary>
    internal unsafe static uint GetOutputWord(USB.UIDC2* self, int port)
    {
        uint result = (uint)(*(int*)((nint)self + 496 + port * 8 + 4));
        return result;
    }

    internal unsafe static void SetOutputWord(USB.UIDC2* self, int port, uint value)
    {
        *(int*)((nint)self + 496 + port * 8 + 4) = (int)value;
    }

    /// <summary>
    /// True whenever __native_dllmain_reason holds anything other than uint.MaxValue. IsInVcclrit
    /// applies the same test to __native_vcclrit_reason.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInDllMain()
    {
        ref uint reference = ref __native_dllmain_reason;
        int result;
        if (reference != uint.MaxValue)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return (byte)result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessAttach()
    {
        return (byte)((__native_dllmain_reason == 1) ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessDetach()
    {
        return (byte)((__native_dllmain_reason == 0) ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInVcclrit()
    {
        ref uint reference = ref __native_vcclrit_reason;
        int result;
        if (reference != uint.MaxValue)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return (byte)result != 0;
    }

    /// <summary>
    /// Returns false only when __native_dllmain_reason is not uint.MaxValue,
    /// __native_vcclrit_reason is uint.MaxValue, and the reason is 1 or 0, the values
    /// IsInProcessAttach and IsInProcessDetach test for. A reason of 2, for example, gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        ref uint reference = ref __native_dllmain_reason;
        if (reference == uint.MaxValue)
        {
            return true;
        }
        ref uint reference2 = ref __native_vcclrit_reason;
        if (reference2 != uint.MaxValue)
        {
            return true;
        }
        if ((byte)((__native_dllmain_reason == 1) ? 1 : 0) == 0 && (byte)((__native_dllmain_reason == 0) ? 1 : 0) == 0)
        {
            return true;
        }
        return false;
    }

    internal unsafe static int DefaultDomainCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when the per-process part is not initialized, or the native part is not and native
        // startup has not begun.
        return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return defaultDomainStarted;
    }

    /// <summary>
    /// Each Clear method puts one startup flag or state back to its starting value; none of them
    /// touches aos.
    /// </summary>
    internal static void ClearModuleInitialized()
    {
        moduleInitialized = 0;
    }

    internal static void ClearExitEntered()
    {
        exitEntered = 0;
    }

    internal static void ClearDefaultDomainInitialized()
    {
        defaultDomainInitialized = false;
    }

    internal static void ClearPerProcessState()
    {
        perProcessState = b.Progress.State.NotStarted;
    }

    internal static void ClearNativeState()
    {
        nativeState = b.Progress.State.NotStarted;
    }

    internal static void ClearPerAppDomainState()
    {
        perAppDomainState = b.Progress.State.NotStarted;
    }

    internal static void ClearVtablesState()
    {
        vtablesState = b.Progress.State.NotStarted;
    }

    /// <summary>
    /// Sets the failure text before StartDefaultDomain runs. If StartDefaultDomain throws while
    /// Initialize is running, GetTarget returns this text instead of the general one.
    /// </summary>
    internal unsafe static void InitializeDefaultAppDomain(b.LanguageSupport* self)
    {
        SetTarget((kh*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        StartDefaultDomain();
    }

    /// <summary>
    /// Same pattern: the message is set first, then DomainUnload is registered.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(b.LanguageSupport* self)
    {
        SetTarget((kh*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    /// <summary>
    /// Runs _app_exit_callback; Cleanup uses it when a start fails.
    /// </summary>
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback, then marks the per-process part uninitialized. The C runtime is flushed
    /// and native startup reset to __uninitialized only while apa is set, and apa is cleared so
    /// that this happens once. The result is always 0.
    /// </summary>
    internal unsafe static int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;
        if (apa)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            apa = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // There is nothing to undo when the module never finished initializing.
        if (moduleInitialized == 0)
        {
            return;
        }
        // Interlocked.Exchange returns the old value, so only the first caller sees 0 and runs the
        // exit work; later calls return at once.
        if (Interlocked.Exchange(ref exitEntered, 1) == 0)
        {
            // The decrement and its result come from one atomic step. Only the caller whose
            // decrement brings aos to 0 calls bdb, and it does so after its own
            // _app_exit_callback.
            bool isLastDomain = Interlocked.Decrement(ref aos) == 0;
            _app_exit_callback();
            if (isLastDomain)
            {
                bdb();
            }
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(b.LanguageSupport* self, Exception innerException)
    {
        // Repeats the end of DomainUnload for a failed start: decrement aos, run the app-domain
        // exit work, and call bdb when this was the last count. A failure here is reported
        // together with the original one through ThrowNestedModuleLoadException.
        try
        {
            bool isLastDomain = Interlocked.Decrement(ref aos) == 0;
            UninitializeAppDomain();
            if (isLastDomain)
            {
                bdb();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Initialize(b.LanguageSupport* self)
    {
        // flag records that aos was incremented, so the catch undoes the count only when it was
        // actually taken.
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetTarget((kh*)self, "The C++ module failed to load.\n");
            // The empty try, with the work in its finally after PrepareConstrainedRegions, keeps a
            // thread abort from separating the increment from the flag: either both happen or
            // neither does.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref aos);
                flag = true;
            }
            // Any exception from the startup stages goes to the catch below.
            RunStartupStages(self);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                Cleanup(self, ex);
            }
            // The message is whatever SetTarget stored last, so a stage that set its own text
            // before failing is named in the exception.
            ThrowModuleLoadException(GetTarget((kh*)self), ex);
        }
    }

    /// <summary>
    /// Builds, and Destruct later frees, the handle cell at offset 0 through the kh constructor and
    /// destructor.
    /// </summary>
    internal unsafe static b.LanguageSupport* Construct(b.LanguageSupport* self)
    {
        Construct((kh*)self);
        return self;
    }

    internal unsafe static void Destruct(b.LanguageSupport* self)
    {
        Destruct((kh*)self);
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target yet; SetTarget fills it, and Destruct frees both
    /// the handle and its cell.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static kh* Construct(kh* self)
    {
        // The handle does not fit the 4-byte field in a 64-bit process, so it is kept in an 8-byte
        // cell from @new and the field holds the cell's address, like every pointer here.
        IntPtr value = (nint)GCHandle.Alloc(null);
        IntPtr* cell = (IntPtr*)@new(8);
        *cell = value;
        *(int*)self = (int)cell;
        return self;
    }

    [DebuggerStepThrough]
    internal unsafe static void Destruct(kh* self)
    {
        // The handle is read out of the cell and freed before the cell itself is deleted; the
        // field is zeroed after both.
        GCHandle gCHandle = (GCHandle)(*(IntPtr*)*(int*)self);
        gCHandle.Free();
        delete((void*)*(int*)self);
        *(int*)self = 0;
    }

    /// <summary>
    /// Replaces the handle's target and returns self, so the same handle carries a new message for
    /// each stage.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static kh* SetTarget(kh* self, string text)
    {
        GCHandle gCHandle = (GCHandle)(*(IntPtr*)*(int*)self);
        gCHandle.Target = text;
        return self;
    }

    /// <summary>
    /// Casts the target back to string; a target that is not a string makes the cast throw.
    /// </summary>
    internal unsafe static string GetTarget(kh* self)
    {
        return (string)((GCHandle)(*(IntPtr*)*(int*)self)).Target;
    }

    /// <summary>
    /// Adds ClearModuleState to the app-domain exit list through _atexit_m_appdomain.
    /// </summary>
    internal unsafe static void RegisterAppDomainExit()
    {
        _atexit_m_appdomain(&ClearModuleState);
    }

    /// <summary>
    /// Calls bdm only when bdn reports false, and at most once, then returns what bdn reports after
    /// that.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeAtExitLock()
    {
        if (!bdn())
        {
            bdm();
        }
        return bdn();
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        bool expected = true;
        int result = 0;
        if (InitializeAtExitLock() == expected)
        {
            // The table holds 32 function pointers, and apg records that capacity. The method
            // returns 0 when the lock cannot be set up.
            IntPtr intPtr = Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            api = (delegate*<void>*)intPtr.ToPointer();
            aph = api;
            apg = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Sets up the app-domain table the same way _initatexit_m does, in the three fields declared
    /// at the top. The result is 1 whether or not the lock was set up.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        bool flag = true;
        if (InitializeAtExitLock() == flag)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            __onexitbegin_app_domain = (delegate*<void>*)intPtr.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// The field at 0 is cleared before SetRootValue runs, so it starts from 0; GetRootValue treats
    /// 0 as no value.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void Construct(b.kl* self, object value)
    {
        *(int*)self = 0;
        SetRootValue(self, value);
    }

    /// <summary>
    /// The field holds the address of a cell that holds a GCHandle. A 0 field gives null; otherwise
    /// the handle's target is returned as a ValueType, and a target that is not one makes the cast
    /// throw.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static ValueType GetRootValue(b.kl* self)
    {
        uint handle = (uint)(*(int*)self);
        if (handle != 0)
        {
            IntPtr value = *(IntPtr*)handle;
            return (ValueType)GCHandle.FromIntPtr(value).Target;
        }
        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming pointer value is read as a method metadata token. It is resolved in this
    /// module, and the method's native entry point is returned.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// The indent of a dump line, two spaces for each level.
    /// </summary>
    internal static int debugdump_level;

    /// <summary>
    /// Starts the module when it loads, the way a mixed module starts: a LanguageSupport on the
    /// stack runs the startup stages and is destroyed after them.
    /// </summary>
    [ModuleInitializer]
    internal unsafe static void LoadModule()
    {
        b.LanguageSupport languageSupport = default;
        Construct(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            // The handle is freed on every path, whether Initialize returns or throws.
            Destruct(&languageSupport);
        }
    }

    /// <summary>
    /// Zeroes the fields and gives the log its prefix array of 256 slots at offset 4.
    /// </summary>
    internal unsafe static MY_LOG* Construct(MY_LOG* log)
    {
        memset(log, 0, 20);
        *(int*)((nint)log + 4) = (int)memset(@new(1024), 0, 1024);
        return log;
    }

    /// <summary>
    /// Stores a copy of path and frees the previous name. A null path leaves the name 0, and then
    /// OpenStream opens nothing.
    /// </summary>
    internal unsafe static void SetFileName(MY_LOG* log, sbyte* path)
    {
        strasgn((sbyte**)log, path);
    }

    /// <summary>
    /// Opens the file named at offset 0 into the stream at 16, which stays 0 when it cannot.
    /// </summary>
    internal unsafe static void OpenStream(MY_LOG* log)
    {
        *(int*)((nint)log + 16) = (int)MY_LOG_fopen((sbyte*)*(int*)log);
    }

    /// <summary>
    /// Opens the file for appending. A null path or a failure gives 0.
    /// </summary>
    internal unsafe static _iobuf* MY_LOG_fopen(sbyte* path)
    {
        if (path == null)
        {
            return null;
        }
        fixed (byte* mode = "a"u8)
        {
            return fopen(path, (sbyte*)mode);
        }
    }

    /// <summary>
    /// Writes the prefixes 0..depth-1 and then the text, each through LogPrint.
    /// </summary>
    internal unsafe static void PrintPrefixed(MY_LOG* log, sbyte* text)
    {
        // With the prefixes "A: " and "B: " pushed and text "x\n", the file gets "A: B: x\n". Each
        // piece is its own LogPrint, so each piece is flushed and each one checks the disable bit.
        fixed (byte* format = "%s"u8)
        {
            for (int index = 0; index < *(int*)((nint)log + 8); index++)
            {
                LogPrint(log, (sbyte*)*(int*)(*(int*)((nint)log + 4) + index * 4), (sbyte*)format);
            }
            LogPrint(log, text, (sbyte*)format);
        }
    }

    internal unsafe static void LogPrint(MY_LOG* log, [MarshalAs(UnmanagedType.U1)] bool value, sbyte* format)
    {
        LogPrint(log, value ? 1 : 0, format);
    }

    /// <summary>
    /// Dumps the bytes as hex, 16 a line. Nothing is written when stream is 0.
    /// </summary>
    internal unsafe static void Dump(MY_LOG* log, _iobuf* stream, byte* data, uint length)
    {
        // Bytes print as two hex digits and a space, 16 to a line.
        fixed (byte* format = "%02X "u8)
        {
            for (uint index = 0; stream != null && index < length; index++)
            {
                DumpValue(stream, (sbyte*)format, *(byte*)((nint)data + index), index, length, 16);
            }
        }
    }

    /// <summary>
    /// Dumps the words as hex, 8 a line. Nothing is written when stream is 0.
    /// </summary>
    internal unsafe static void Dump(MY_LOG* log, _iobuf* stream, uint* data, uint length)
    {
        fixed (byte* format = "%08X "u8)
        {
            for (uint index = 0; stream != null && index < length; index++)
            {
                DumpValue(stream, (sbyte*)format, *(uint*)((nint)data + index * 4), index, length, 8);
            }
        }
    }

    /// <summary>
    /// Writes one value of a dump. A line starts with two spaces for each debugdump level, and ends
    /// after perLine values or the last one; each line is flushed.
    /// </summary>
    internal unsafe static void DumpValue(_iobuf* stream, sbyte* format, uint value, uint index, uint length, uint perLine)
    {
        fixed (byte* indent = "  "u8, lineEnd = "\n"u8)
        {
            // The indent is written only before the first value of a line, when index % perLine is
            // 0.
            for (int level = 0; index % perLine == 0 && level < debugdump_level; level++)
            {
                fprintf(stream, (sbyte*)indent, 0);
            }
            fprintf(stream, format, value);
            // A line ends after its value number perLine - 1 or after the last value, even when
            // that line is short. Twenty bytes at 16 to a line end the first line at index 15 and
            // the second at index 19, after 4 values.
            if (index % perLine == perLine - 1 || index == length - 1)
            {
                fprintf(stream, (sbyte*)lineEnd, 0);
                fflush(stream);
            }
        }
    }

    /// <summary>
    /// Gives the eight texts their 256-byte buffers, empty, and sets both values to 0.
    /// </summary>
    internal unsafe static SYTATOR.Message_Center* Construct(SYTATOR.Message_Center* self)
    {
        // The first 44 bytes are zeroed before the eight buffers are allocated; this covers the
        // value fields at 36 and 40.
        memset(self, 0, 44);
        for (int index = 0; index < 8; index++)
        {
            *(int*)((nint)self + 4 + index * 4) = (int)memset(@new(256), 0, 256);
        }
        return self;
    }

    /// <summary>
    /// Sends the command packet to the device whose CCyUSBDevice is held at offset 4. When a log
    /// stream is held at offset 264, the command and value are written to it as a line.
    /// </summary>
    internal unsafe static void SendPacket(USB.USB_IDC* usb, uint command, int first, int second, int third, int value)
    {
        // The packet is five 32-bit words, 20 bytes: the command, the three words SendCommand sets
        // to -1, and the value.
        int* packet = stackalloc int[5] { (int)command, first, second, third, value };
        uint returned;
        DeviceIoControl(UsbDeviceHandle((CCyUSBDevice*)*(int*)((nint)usb + 4)), CyUsb.CommandCode, packet, 20, null, 0, &returned, null);
        // The log line holds the command and the value as unsigned decimals, so 17 and 2 give the
        // line "17 2" and a value of -1 prints as 4294967295.
        if (*(int*)((nint)usb + 264) != 0)
        {
            fixed (byte* commandFormat = "%u "u8, valueFormat = "%u\n"u8)
            {
                fprintf((_iobuf*)*(int*)((nint)usb + 264), (sbyte*)commandFormat, command);
                fprintf((_iobuf*)*(int*)((nint)usb + 264), (sbyte*)valueFormat, (uint)value);
            }
            fflush((_iobuf*)*(int*)((nint)usb + 264));
        }
    }

    /// <summary>
    /// Reads count words from address.
    /// </summary>
    internal unsafe static void ReadWords(USB.USBX* usbx, uint address, uint* buffer, int count)
    {
        // The request is the address and the word count, 8 bytes. The reply size is count * 4
        // bytes, so a count of 64 needs a 256-byte buffer.
        uint* request = stackalloc uint[2] { address, (uint)count };
        uint returned;
        DeviceIoControl(UsbDeviceHandle((CCyUSBDevice*)*(int*)((nint)usbx + 4)), CyUsb.ReadCode, request, 8, buffer, (uint)count * 4, &returned, null);
    }

    /// <summary>
    /// Sends a vendor control request and puts the one-word answer in buffer.
    /// </summary>
    internal unsafe static void ControlTransfer(USB.USB_IDC* usb, uint request, uint wValue, uint wIndex, uint* buffer)
    {
        // Three words (12 bytes) go out and one word (4 bytes) comes back.
        uint* setup = stackalloc uint[3] { request, wValue, wIndex };
        uint returned;
        DeviceIoControl(UsbDeviceHandle((CCyUSBDevice*)*(int*)((nint)usb + 4)), CyUsb.ControlCode, setup, 12, buffer, 4, &returned, null);
    }

    /// <summary>
    /// Reads size bytes of the device's data stream.
    /// </summary>
    internal unsafe static void ReadStream(USB.USBX* usbx, byte* buffer, int size)
    {
        uint returned;
        // No request data goes out; size is the number of bytes asked for.
        DeviceIoControl(UsbDeviceHandle((CCyUSBDevice*)*(int*)((nint)usbx + 4)), CyUsb.StreamCode, null, 0, buffer, (uint)size, &returned, null);
    }

    /// <summary>
    /// Reads one 64-byte packet of the data stream.
    /// </summary>
    internal unsafe static void ReadPacket(USB.USBX* usbx, byte* buffer)
    {
        ReadStream(usbx, buffer, 64);
    }

    internal unsafe static void SetLogStream(USB.USB_IDC* usb, _iobuf* stream)
    {
        *(int*)((nint)usb + 264) = (int)stream;
    }

    internal unsafe static void Destruct(USB.USB_Group* self)
    {
        Clear(self);
    }

    /// <summary>
    /// Reads the cache only; nothing goes to the device. The methods that change register bits
    /// build on it, so they start from the last value written here, not from the device's state.
    /// </summary>
    internal unsafe static byte axy(SYTATOR.Module_FPGA* self, byte address)
    {
        return GetCachedRegister(self, address);
    }

    /// <summary>
    /// Caches the value and sends it to the device with the address as the command.
    /// </summary>
    internal unsafe static void ayb(SYTATOR.Module_FPGA* self, byte address, byte value)
    {
        // Cache first, then the device. The address becomes the SendCommand command and the value
        // its data word, so writing 0x40 to register 17 sends command 17 with value 64.
        SetCachedRegister(self, address, value);
        SendCommand((USB.USB_IDC*)*(int*)((nint)self + 4), address, value);
    }

    /// <summary>
    /// Reads the register from the device; the cache is left as it is.
    /// </summary>
    internal unsafe static byte ReadRegister(SYTATOR.Module_FPGA* self, byte address)
    {
        // Only the low byte of the one word read is returned.
        uint value;
        Read((USB.USB_IDC*)*(int*)((nint)self + 4), address, &value, 1);
        return (byte)value;
    }

    /// <summary>
    /// Changes one bit of the cached value and sends the whole byte: setting bit 2 on a cached 0x01
    /// sends 0x05.
    /// </summary>
    internal unsafe static void WriteRegisterBit(SYTATOR.Module_FPGA* self, byte address, uint bitIndex, uint value)
    {
        uint word = axy(self, address);
        set_bit(&word, bitIndex, value);
        ayb(self, address, (byte)word);
    }

    /// <summary>
    /// Selects the bank with bit 1 of address 31, as the slot methods do, then reads the register.
    /// </summary>
    internal unsafe static byte ReadBankRegister(SYTATOR.Module_FPGA* self, byte bank, byte address)
    {
        WriteRegisterBit(self, 31, 1, bank);
        return ReadRegister(self, address);
    }

    /// <summary>
    /// Selects the bank the same way ReadBankRegister does, then writes through the cache. The
    /// bank-bit change is a command of its own.
    /// </summary>
    internal unsafe static void WriteBankRegister(SYTATOR.Module_FPGA* self, byte bank, byte address, byte value)
    {
        WriteRegisterBit(self, 31, 1, bank);
        ayb(self, address, value);
    }

    /// <summary>
    /// Keeps the first value at offset 4 and sends it as command 257. SetValue2, SetValue3 and
    /// SetValue4 do the same for offsets 8, 12 and 16 and commands 258, 259 and 260.
    /// </summary>
    internal unsafe static void SetValue1(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        *(int*)((nint)self + 4) = (int)value;
        SendCommand((USB.USB_IDC*)*(int*)self, 257, value);
    }

    internal unsafe static void SetValue2(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        *(int*)((nint)self + 8) = (int)value;
        SendCommand((USB.USB_IDC*)*(int*)self, 258, value);
    }

    internal unsafe static void SetValue3(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        *(int*)((nint)self + 12) = (int)value;
        SendCommand((USB.USB_IDC*)*(int*)self, 259, value);
    }

    internal unsafe static void SetValue4(SYTATOR.SYN.SYN_CLR* self, uint value)
    {
        *(int*)((nint)self + 16) = (int)value;
        SendCommand((USB.USB_IDC*)*(int*)self, 260, value);
    }

    /// <summary>
    /// Drives the load line: command 272 with 0 or 1.
    /// </summary>
    internal unsafe static void WriteLoadLine(SYTATOR.SYN.SYN_CLR* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        SendCommand((USB.USB_IDC*)*(int*)self, 272, state ? 1u : 0u);
    }

    /// <summary>
    /// Drives the clock line: command 273 with 0 or 1.
    /// </summary>
    internal unsafe static void ary(SYTATOR.SYN.SYN_CLR* self, [MarshalAs(UnmanagedType.U1)] bool state)
    {
        SendCommand((USB.USB_IDC*)*(int*)self, 273, state ? 1u : 0u);
    }

    /// <summary>
    /// Commands are 256 plus the address. Addresses 1 to 4 give commands 257 to 260, the same as
    /// SetValue1 to SetValue4, but WriteAddress stores nothing.
    /// </summary>
    internal unsafe static void WriteAddress(SYTATOR.SYN.SYN_CLR* self, uint address, uint value)
    {
        SendCommand((USB.USB_IDC*)*(int*)self, 256 + address, value);
    }

    /// <summary>
    /// Finds the two words after the command word. Like the parsers it returns 0 when the first
    /// word, up to a space or the end, is not word, -1 when the second word after it is missing,
    /// and 1 otherwise.
    /// </summary>
    internal unsafe static int SplitCommand(sbyte* command, sbyte* word, sbyte** first, sbyte** second)
    {
        // For "FPGA 17 2" and the word "FPGA": the first 4 characters match, character 4 is a
        // space, first points at "17 2" and second at "2", and the result is 1. "FPGA 17" gives
        // -1, and "FPGAX 1 2" gives 0 because character 4 is neither a space nor the end.
        uint length = strlen(word);
        if (strncmp(command, word, length) != 0 || (*(sbyte*)((nint)command + length) != 0 && *(sbyte*)((nint)command + length) != 32))
        {
            return 0;
        }
        *first = NextWord(command);
        *second = NextWord(*first);
        // second is everything after the spaces that follow the first word, so it can hold several
        // words; only an empty remainder counts as missing.
        return (**second == 0) ? -1 : 1;
    }

    /// <summary>
    /// Skips the word text starts with and the spaces after it, so an empty result means no more
    /// words.
    /// </summary>
    internal unsafe static sbyte* NextWord(sbyte* text)
    {
        // For example, "17 2" gives "2", and "2" gives the empty string at its end.
        while (*text != 0 && *text != 32)
        {
            text++;
        }
        while (*text == 32)
        {
            text++;
        }
        return text;
    }

    /// <summary>
    /// "USB_CPU command value" sends the command through the USB interface of the module at offset
    /// 4. Like the other parsers it returns 1 when handled, 0 when the first word is another, and
    /// -1 when a word is missing.
    /// </summary>
    internal unsafe static int Parse(SYTATOR.Parser_USB_CPU* self, sbyte* command)
    {
        sbyte* commandText;
        sbyte* valueText;
        int result;
        fixed (byte* word = "USB_CPU"u8)
        {
            result = SplitCommand(command, (sbyte*)word, &commandText, &valueText);
        }
        if (result == 1)
        {
            // The USB interface is two pointers away: the module pointer at offset 4 of the
            // parser, then the USB_IDC pointer at offset 4 of the module. Words that are not
            // numbers become 0 through atoi.
            SendCommand((USB.USB_IDC*)*(int*)(*(int*)((nint)self + 4) + 4), (uint)atoi(commandText), (uint)atoi(valueText));
        }
        return result;
    }

    /// <summary>
    /// "EPROM index text" sets text 1..4 of the record at offset 4 to the rest of the line; another
    /// index is treated as missing.
    /// </summary>
    internal unsafe static int Parse(SYTATOR.Parser_EPROM* self, sbyte* command)
    {
        sbyte* indexText;
        sbyte* text;
        int result;
        fixed (byte* word = "EPROM"u8)
        {
            result = SplitCommand(command, (sbyte*)word, &indexText, &text);
        }
        SYTATOR.Module_EPROM* eprom = (SYTATOR.Module_EPROM*)*(int*)((nint)self + 4);
        if (result == 1)
        {
            // text is the whole rest of the line, so "EPROM 2 my board" sets text 2 to "my board".
            // Index 5, or a word that is not a number (atoi gives 0), returns -1 and changes
            // nothing.
            switch (atoi(indexText))
            {
                case 1:
                    SetText1(eprom, text);
                    break;
                case 2:
                    SetText2(eprom, text);
                    break;
                case 3:
                    SetText3(eprom, text);
                    break;
                case 4:
                    SetText4(eprom, text);
                    break;
                default:
                    result = -1;
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// "FPGA address value" writes the register of the module at offset 4.
    /// </summary>
    internal unsafe static int Parse(SYTATOR.Parser_FPGA* self, sbyte* command)
    {
        sbyte* addressText;
        sbyte* valueText;
        int result;
        fixed (byte* word = "FPGA"u8)
        {
            result = SplitCommand(command, (sbyte*)word, &addressText, &valueText);
        }
        if (result == 1)
        {
            // Both numbers are cut to a byte, so "FPGA 300 1" writes register 44 (300 - 256).
            ayb((SYTATOR.Module_FPGA*)*(int*)((nint)self + 4), (byte)atoi(addressText), (byte)atoi(valueText));
        }
        return result;
    }
}
