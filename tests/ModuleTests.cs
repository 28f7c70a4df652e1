/*
 * Checks the module's load and unload cycle through its exit list, and several small objects built
 * in zeroed memory, read back through Module1 getters or ints at fixed offsets. The load test
 * expects the module to be initialised when it starts, and its final LoadModule sets
 * moduleInitialized back to 1.
 */
using System;
using Xunit;

public unsafe class ModuleTests
{
    [Fact]
    public void LoadedModuleUnloadsThroughItsExitList()
    {
        Assert.Equal(1, Module1.moduleInitialized);
        Assert.Equal(b.Progress.State.Completed, Module1.perAppDomainState);
        // Exactly one exit entry is registered while the module is loaded.
        Assert.Equal(1, Module1.__onexitend_app_domain - Module1.__onexitbegin_app_domain);

        Module1.DomainUnload(null, EventArgs.Empty);

        Assert.Equal(0, Module1.moduleInitialized);
        Assert.Equal(b.Progress.State.NotStarted, Module1.perAppDomainState);
        Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
        Assert.True(Module1.__onexitbegin_app_domain == null);
        // A second unload after the exit list is cleared must not fail and leaves aos at zero.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.aos);

        Module1.LoadModule();
        Assert.Equal(1, Module1.moduleInitialized);
        Assert.Equal(1, Module1.aos);
    }

    [Fact]
    public void RootedValueReadsBack()
    {
        b.kl* root = Native.New<b.kl>(4);
        Module1.Construct(root, 42);
        Assert.Equal(42, Module1.GetRootValue(root));
        // A root that was never constructed reads back as null.
        Assert.Null(Module1.GetRootValue(Native.New<b.kl>(4)));
    }

    [Fact]
    public void EnvironmentHoldsCurrentDirectoryUntilDestroyed()
    {
        Common_ENV* environment = Module1.Construct(Native.New<Common_ENV>(80));
        Assert.Equal(Environment.CurrentDirectory, Native.Read(environment, 76));
        // The directory text at offset 76 is held by a pointer separate from the one at offset 52.
        Assert.NotEqual(*(int*)((nint)environment + 52), *(int*)((nint)environment + 76));
        Module1.Destruct(environment);
        Assert.Equal(0, *(int*)((nint)environment + 76));
    }

    [Fact]
    public void ErrorsGiveTheirMessage()
    {
        std.logic_error* logic = Native.New<std.logic_error>(16);
        *(int*)((nint)logic + 12) = (int)Native.Text("bad index");
        std.runtime_error* runtime = Native.New<std.runtime_error>(16);
        *(int*)((nint)runtime + 12) = (int)Native.Text("device lost");
        // What returns the text whose pointer sits at offset 12, for both error kinds.
        Assert.Equal("bad index", Native.Read(Module1.What(logic)));
        Assert.Equal("device lost", Native.Read(Module1.What(runtime)));
    }

    [Fact]
    public void SetNameKeepsTheLastName()
    {
        SYTATOR.Module_0* module = Native.New<SYTATOR.Module_0>(12);
        Module1.SetName(module, Native.Text("first"));
        Module1.SetName(module, Native.Text("second"));
        Assert.Equal("second", Native.Read(module, 8));
        // Passing null clears the name pointer instead of keeping "second".
        Module1.SetName(module, null);
        Assert.Equal(0, *(int*)((nint)module + 8));
    }

    [Fact]
    public void IteratorCopiesJoinAndLeaveTheirContainer()
    {
        int* proxy = Native.New<int>(8);
        std.cv* original = Native.New<std.cv>(8);
        *(int*)original = (int)proxy;
        std.cv* first = Module1.IteratorCopy(Native.New<std.cv>(8), original);
        std.cr* second = (std.cr*)Module1.IteratorCopy(Native.New<std.cv>(8), original);
        Assert.Equal((int)proxy, *(int*)first);
        // Each copy becomes the head at proxy[1] and links at its offset 4 to the previous head,
        // so after two copies proxy[1] is second and second points to first.
        Assert.Equal((int)second, proxy[1]);
        Assert.Equal((int)first, *(int*)((nint)second + 4));

        Module1.Destruct(first);
        Assert.Equal(0, *(int*)first);
        // Destroying first clears its container pointer and unhooks it from second.
        Assert.Equal(0, *(int*)((nint)second + 4));
        Module1.Destruct(second);
        Assert.Equal(0, proxy[1]);
    }
}
