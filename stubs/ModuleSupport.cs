// Stand-in for the C++/CLI module support that a mixed module is linked with: the startup stages
// that LanguageSupport runs when the module loads, the exit lists and their lock, unload, the
// rooting of values in a b.kl, and the module-load exceptions.
using System;
using System.Runtime.InteropServices;

internal static class ModuleSupport
{
    internal static void RegisterUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    internal static void ThrowLoadException(string message, Exception innerException)
    {
        throw new InvalidOperationException(message, innerException);
    }

    internal static void ThrowNestedLoadException(Exception innerException, Exception nestedException)
    {
        throw new AggregateException("The module failed to load, and its cleanup failed too.", innerException, nestedException);
    }
}

internal partial class Module1
{
    /// <summary>
    /// The count of app domains in which the module is loaded.
    /// </summary>
    internal static int aos;

    internal static bool perProcessInitialized;

    internal static bool defaultDomainStarted;

    internal static bool nativeInitialized;

    internal static bool apa;

    /// <summary>
    /// The process exit list: its start, its end and its capacity.
    /// </summary>
    internal unsafe static delegate*<void>* api;

    internal unsafe static delegate*<void>* aph;

    internal static uint apg;

    /// <summary>
    /// uint.MaxValue: no DllMain runs here.
    /// </summary>
    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    internal static __enative_startup_state __native_startup_state;

    private static object atExitLock;

    /// <summary>
    /// Runs the startup stages in order. Each stage sets its message first, so a failure reports
    /// the stage it was in.
    /// </summary>
    internal unsafe static void RunStartupStages(b.LanguageSupport* self)
    {
        perProcessState = b.Progress.State.Started;
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(self);
        }
        perProcessState = b.Progress.State.Completed;
        SetTarget((kh*)self, "The C++ module failed to load while initializing the appdomain.\n");
        perAppDomainState = b.Progress.State.Started;
        _initatexit_app_domain();
        RegisterAppDomainExit();
        perAppDomainState = b.Progress.State.Completed;
        moduleInitialized = 1;
        InitializeUninitializer(self);
    }

    internal unsafe static void StartDefaultDomain()
    {
        _initatexit_m();
        __native_startup_state = __enative_startup_state.__initialized;
        perProcessInitialized = true;
        nativeInitialized = true;
        apa = true;
        defaultDomainStarted = true;
        defaultDomainInitialized = true;
        DefaultDomainCallback(null);
    }

    internal static bool HasPerProcess()
    {
        return AppDomain.CurrentDomain.IsDefaultAppDomain();
    }

    internal static bool HasNative()
    {
        return true;
    }

    internal unsafe static void bdb()
    {
        if (NeedsUninitialization())
        {
            UninitializeDefaultDomain(null);
        }
        defaultDomainStarted = false;
    }

    /// <summary>
    /// Appends function to the app-domain exit list, doubling the list when it is full.
    /// </summary>
    internal unsafe static int _atexit_m_appdomain(delegate*<void> function)
    {
        lock (atExitLock)
        {
            uint count = (uint)(__onexitend_app_domain - __onexitbegin_app_domain);
            if (count == __exit_list_size_app_domain)
            {
                __exit_list_size_app_domain = Math.Max(1, count * 2);
                __onexitbegin_app_domain = (delegate*<void>*)Marshal.ReAllocHGlobal((nint)__onexitbegin_app_domain, (nint)(__exit_list_size_app_domain * sizeof(delegate*<void>)));
                __onexitend_app_domain = __onexitbegin_app_domain + count;
            }
            *__onexitend_app_domain++ = function;
        }
        return 0;
    }

    /// <summary>
    /// Runs the app-domain exit list last-first, then frees it.
    /// </summary>
    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
        __exit_list_size_app_domain = 0;
    }

    /// <summary>
    /// Runs the process exit list last-first, then frees it.
    /// </summary>
    internal unsafe static void _exit_callback()
    {
        RunExitList(ref api, ref aph);
        apg = 0;
    }

    private unsafe static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        for (delegate*<void>* entry = end; entry > begin;)
        {
            (*--entry)();
        }
        Marshal.FreeHGlobal((nint)begin);
        begin = null;
        end = null;
    }

    internal static void ClearModuleState()
    {
        ClearModuleInitialized();
        ClearExitEntered();
        ClearDefaultDomainInitialized();
        ClearPerProcessState();
        ClearNativeState();
        ClearPerAppDomainState();
        ClearVtablesState();
    }

    internal static void bdm()
    {
        atExitLock = new object();
    }

    internal static bool bdn()
    {
        return atExitLock != null;
    }

    /// <summary>
    /// Roots value as the target of the root's handle, which kh's Construct gives it when it holds
    /// none.
    /// </summary>
    internal unsafe static void SetRootValue(b.kl* root, object value)
    {
        if (*(int*)root == 0)
        {
            Construct((kh*)root);
        }
        GCHandle handle = GCHandle.FromIntPtr(*(nint*)*(int*)root);
        handle.Target = value;
    }
}
