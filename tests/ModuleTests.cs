using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ModuleTests
{
    // Exit list entries record the order they ran in, as digits of a number in native memory
    // that the parent domain reads after the child domain is gone.
    static int* Flag => (int*)(IntPtr)AppDomain.CurrentDomain.GetData("flag");

    static void First() => *Flag = *Flag * 10 + 1;

    static void Second() => *Flag = *Flag * 10 + 2;

    static void Third() => *Flag = *Flag * 10 + 3;

    static void Add(ref void** end, delegate*<void> entry)
    {
        void** ptr = (void**)Module1.DecodePointer(end);
        *ptr = entry;
        end = (void**)Module1.EncodePointer(ptr + 1);
    }

    // Each domain has its own module, so tearing it down there leaves this domain's intact.
    static int RunInNewDomain(CrossAppDomainDelegate callback)
    {
        IntPtr flag = Marshal.AllocHGlobal(4);
        try
        {
            *(int*)flag = 0;
            AppDomain domain = AppDomain.CreateDomain("module", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("flag", flag);
            domain.DoCallBack(callback);
            AppDomain.Unload(domain);
            return *(int*)flag;
        }
        finally
        {
            Marshal.FreeHGlobal(flag);
        }
    }

    static void LoadAndLeave()
    {
        // First use of the module runs its start.
        Assert.Equal(1, Module1.entered);
        Assert.Equal(CrtImplementationDetails.Progress.Initialized, Module1.perAppDomainProgress);
        Assert.Equal(CrtImplementationDetails.Progress.Initialized, Module1.perProcessProgress);
        Assert.True(Module1.initializedPerProcess);
        Assert.Equal(32u, Module1.__exit_list_size);
        Assert.Equal(32u, Module1.__exit_list_size_app_domain);
        Assert.Equal(2, Module1.lockRefCount);
        Add(ref Module1.__onexitend_m, &Third);
        Add(ref Module1.__onexitend_app_domain, &First);
        Add(ref Module1.__onexitend_app_domain, &Second);
    }

    static void UnloadTwice()
    {
        Add(ref Module1.__onexitend_app_domain, &First);
        Module1.DomainUnload(null, null);
        Assert.Equal(1, *Flag);
        Assert.Equal(0u, Module1.__exit_list_size);
        Assert.Equal(0u, Module1.__exit_list_size_app_domain);
        Assert.False(Module1.initializedPerProcess);
        // The lock goes with the last reference.
        Assert.Equal(0, Module1.lockRefCount);
        Assert.Null(Module1.GetLockTarget());
        Module1.DomainUnload(null, null);
    }

    [Fact]
    public void ModuleLoadsOnceAndUnloadsOnce()
    {
        // The domain's unload runs the registered handler: the app domain's list newest first,
        // then the per-process list.
        Assert.Equal(213, RunInNewDomain(LoadAndLeave));
        // A second DomainUnload, and the one at the domain's unload, do nothing.
        Assert.Equal(1, RunInNewDomain(UnloadTwice));
    }

    [Fact]
    public void EnterLockAndExitLockCount()
    {
        int count = Module1.lockRefCount;
        object lockObject = Module1.GetLockTarget();
        Assert.True(Module1.EnterLock());
        Assert.Equal(count + 1, Module1.lockRefCount);
        Assert.Same(lockObject, Module1.GetLockTarget());
        Module1.ExitLock();
        Assert.Equal(count, Module1.lockRefCount);
        Assert.Same(lockObject, Module1.GetLockTarget());
    }

    [Fact]
    public void ResolveMethodFindsAMethodOfThisModule()
    {
        MethodInfo method = typeof(Module1).GetMethod("DoNothing", BindingFlags.Static | BindingFlags.NonPublic);
        delegate*<void*> entry = Module1.ResolveMethod((delegate*<void*>)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)entry);
    }
}
