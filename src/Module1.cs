/*
 * Drives a module's load and unload lifecycle across app domains. Initialize keeps a failure
 * message in a GC handle held in the first 8 bytes of the language-support block, raises the
 * shared count ckn and runs ecs. If that fails, it undoes the count through Cleanup and passes the
 * stored message to ebu. DomainUnload and Cleanup lower ckn, run app-domain exit callbacks, and
 * call ecv only when the count reaches zero. A reference-counted global lock object guards setup
 * of the exit-callback tables, and ConstructLanguageSupport must run before any error-message
 * call.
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
    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(b.LanguageSupport* d)
    {
        // The message is stored before ece runs, so a failure at this stage is reported with this
        // text by GetErrorMessage.
        SetErrorMessage((ajj*)d, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        ece();
        return;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(b.LanguageSupport* d)
    {
        // The same pattern applies here: the message is set first, so a failure while ebv
        // registers DomainUnload reports the unload-registration stage.
        SetErrorMessage((ajj*)d, "The C++ module failed to load during registration for the unload events.\n");
        ebv(DomainUnload);
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        ckm = false;
        // _cexit and the startup-state reset run only while ckp is set and then clear it, so a
        // repeated call does not repeat them; the method always returns 0.
        if (ckp)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            ckp = false;
        }
        cks = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // Nothing runs when cko is zero, and the exchange on ckf lets only the first caller
        // through while ckf stays 1, even if the event fires again or concurrently.
        if (cko != 0 && Interlocked.Exchange(ref ckf, 1) == 0)
        {
            // The decrement result is captured before teardown. With two modules loaded (ckn = 2),
            // the first unload leaves 1 and skips ecv, and the second leaves 0 and calls ecv.
            bool lastModule = Interlocked.Decrement(ref ckn) == 0;
            UninitializeAppDomain();
            if (lastModule)
            {
                ecv();
            }
        }
        return;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void Cleanup(b.LanguageSupport* d, Exception innerException)
    {
        try
        {
            // This mirrors DomainUnload without the ckf guard, and any teardown exception is
            // passed to ebt together with the original load failure.
            bool lastModule = Interlocked.Decrement(ref ckn) == 0;
            UninitializeAppDomain();
            if (lastModule)
            {
                ecv();
            }
        }
        catch (Exception e)
        {
            ebt(innerException, e);
        }
        catch
        {
            // Throws of non-Exception objects land here, so there is no object to pass.
            ebt(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe b.LanguageSupport* ConstructLanguageSupport(b.LanguageSupport* d)
    {
        // This must run before SetErrorMessage or GetErrorMessage, which both read the handle from
        // the first 8 bytes of d.
        AllocHandleRoot((ajj*)d);
        return d;
    }

    [SecurityCritical]
    internal static unsafe void DestroyLanguageSupport(b.LanguageSupport* d)
    {
        // After this the slot holds zero, so the message calls are invalid until AllocHandleRoot
        // runs again.
        FreeHandleRoot((ajj*)d);
        return;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void Initialize(b.LanguageSupport* d)
    {
        // incremented records whether ckn was actually raised, so Cleanup never decrements a count
        // it did not raise.
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((ajj*)d, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment sits in the finally of an empty try inside a constrained region,
                // so an asynchronous abort cannot fall between raising ckn and setting
                // incremented.
                Interlocked.Increment(ref ckn);
                incremented = true;
            }
            ecs(d);
        }
        catch (Exception innerException)
        {
            if (incremented)
            {
                // Cleanup lowers ckn only when this call raised it, which keeps the count
                // balanced.
                Cleanup(d, innerException);
            }
            // ebu receives whichever stage message was current at the failure, because each stage
            // overwrites it.
            ebu(GetErrorMessage((ajj*)d), innerException);
        }
        catch
        {
            if (incremented)
            {
                Cleanup(d, null);
            }
            ebu(GetErrorMessage((ajj*)d), null);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(ajj* d)
    {
        // The stored long is cast back into a GCHandle, which relies on AllocHandleRoot having
        // written it.
        GCHandle handle = (GCHandle)(nint)(*(long*)d);
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ajj* SetErrorMessage(ajj* d, string t)
    {
        GCHandle handle = (GCHandle)(nint)(*(long*)d);
        handle.Target = t;
        return d;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeHandleRoot(ajj* d)
    {
        GCHandle handle = (GCHandle)(nint)(*(long*)d);
        handle.Free();
        *(long*)d = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ajj* AllocHandleRoot(ajj* d)
    {
        // The handle starts with a null target; SetErrorMessage fills it later.
        *(long*)d = (long)(IntPtr)GCHandle.Alloc(null);
        return d;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
    {
        // The int count is widened to ulong and forwarded to the overload that takes a ulong
        // count.
        __ehvec_dtor(ptr, size, (ulong)count, destructor);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        ValueType result;
        // A null cmv yields null; otherwise the handle is rebuilt from the stored pointer and
        // returned boxed.
        if (cmv != null)
        {
            result = GCHandle.FromIntPtr((nint)cmv);
        }
        else
        {
            result = null;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetLockObject(object value)
    {
        cmv = null;
        edi(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return edj() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockRef()
    {
        // The first reference creates a new lock object and resets cmw, so the increment below
        // leaves it at 1.
        if (!IsLockInitialized())
        {
            SetLockObject(new Object());
            cmw = 0;
        }
        cmw++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RemoveLockRef()
    {
        // Two AllocGlobalLock calls leave cmw at 2, and two DeallocGlobalLock calls bring it to 0,
        // which triggers edk.
        cmw--;
        if (cmw == 0)
        {
            edk();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        // This requires an initialized lock; TryEnterLock and TryExitLock check that first and
        // return false instead.
        Monitor.Enter(edj());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(edj());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AllocGlobalLock()
    {
        // The result tells the caller whether a lock object exists after the reference was added.
        AddLockRef();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void DeallocGlobalLock()
    {
        RemoveLockRef();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (AllocGlobalLock())
        {
            // In a 64-bit process, 256 bytes hold 32 pointer entries of 8 bytes each. Begin and
            // end both start at the encoded base pointer, so the list starts empty.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            cmt = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            cmx = cmt;
            cmu = 32uL;
            // This returns 1 only when the lock was obtained; otherwise it returns 0 and nothing
            // is allocated.
            result = 1;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (AllocGlobalLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        // Unlike _initatexit_m, this returns 1 even when lock allocation fails.
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        // The pointer value is treated as a metadata token, truncated to int, resolved in this
        // module, and its native entry point is returned.
        IntPtr functionPointer = GetModuleHandle().ResolveMethodHandle((int)(nint)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
