using System;
using System.Runtime.InteropServices;

namespace b
{
    /// <summary>
    /// The module's start-up record: its first 8 bytes hold the GCHandle of the message that
    /// names the stage being run.
    /// </summary>
    internal struct LanguageSupport
    {
        private long handle;
    }

    /// <summary>
    /// Marks this module for GetModuleHandle.
    /// </summary>
    internal class ThisModule
    {
    }
}

/// <summary>
/// Opaque view of a LanguageSupport record.
/// </summary>
internal struct ajj
{
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized,
}

/// <summary>
/// The module's runtime: native memory, the global lock, the exit lists and the start-up that
/// runs once (from DelegateInvocation.Invoke).
/// </summary>
internal partial class Module1
{
    // ckf: the unload handler has run; ckn: modules started and not yet shut down; cko: the
    // unload handler is registered; ckm: the default domain is set up; ckp: the native runtime
    // is started; cks: the module start is complete.
    internal static int ckf;
    internal static int ckn;
    internal static int cko;
    internal static bool ckm;
    internal static bool ckp;
    internal static bool cks;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    // The process exit list (cmt to cmx, cmu slots) and the application-domain exit list.
    internal static unsafe void* cmt;
    internal static unsafe void* cmx;
    internal static ulong cmu;
    internal static unsafe void* __onexitbegin_app_domain;
    internal static unsafe void* __onexitend_app_domain;
    internal static ulong __exit_list_size_app_domain;

    // The global lock: cmv is the GCHandle of the lock object, cmw its reference count.
    internal static unsafe void* cmv;
    internal static int cmw;

    /// <summary>
    /// Starts the module: Initialize on a start-up record that lives for the call.
    /// </summary>
    internal static unsafe void Start()
    {
        b.LanguageSupport support;
        b.LanguageSupport* d = ConstructLanguageSupport(&support);
        try
        {
            Initialize(d);
        }
        finally
        {
            DestroyLanguageSupport(d);
        }
    }

    /// <summary>
    /// The stages of the start: the default domain, then the unload handler.
    /// </summary>
    internal static unsafe void ecs(b.LanguageSupport* d)
    {
        InitializeDefaultAppDomain(d);
        InitializeUninitializer(d);
        cks = true;
    }

    /// <summary>
    /// Starts the native runtime once and sets up both exit lists.
    /// </summary>
    internal static void ece()
    {
        if (!ckp)
        {
            __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            _initatexit_m();
            _initatexit_app_domain();
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
            ckp = true;
        }
        ckm = true;
    }

    /// <summary>
    /// Registers the handler for the domain's unload and the process's exit.
    /// </summary>
    internal static void ebv(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
        cko = 1;
    }

    internal static unsafe void ecv()
    {
        UninitializeDefaultDomain(null);
    }

    /// <summary>
    /// A failure while shutting down after a failed start: the start's exception leads.
    /// </summary>
    internal static void ebt(Exception innerException, Exception cleanupException)
    {
        throw new InvalidOperationException("The C++ module failed to unload.", innerException ?? cleanupException);
    }

    internal static void ebu(string message, Exception innerException)
    {
        throw new InvalidOperationException(message, innerException);
    }

    internal static unsafe void edi(object value)
    {
        cmv = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    }

    internal static unsafe object edj()
    {
        return cmv == null ? null : GCHandle.FromIntPtr((IntPtr)cmv).Target;
    }

    internal static unsafe void edk()
    {
        if (cmv != null)
        {
            GCHandle.FromIntPtr((IntPtr)cmv).Free();
            cmv = null;
        }
    }

    internal static unsafe void* EncodePointer(void* pointer)
    {
        return pointer;
    }

    /// <summary>
    /// Runs the process exit list, newest entry first, frees it and drops its lock reference.
    /// </summary>
    internal static unsafe void _exit_callback()
    {
        RunExitList(ref cmt, ref cmx);
        DeallocGlobalLock();
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
        DeallocGlobalLock();
    }

    /// <summary>
    /// The C runtime's own exit work; this module has no streams or files of its own to close.
    /// </summary>
    internal static void _cexit()
    {
    }

    private static unsafe void RunExitList(ref void* begin, ref void* end)
    {
        if (begin == null)
            return;
        for (void** entry = (void**)end; entry > begin;)
        {
            entry--;
            if (*entry != null)
                ((delegate*<void>)*entry)();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        begin = null;
        end = null;
    }

    internal static unsafe void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
    {
        for (ulong i = count; i > 0; i--)
            destructor((byte*)ptr + (i - 1) * size);
    }

    /// <summary>
    /// Zeroed native memory; delete frees it.
    /// </summary>
    internal static unsafe void* @new(ulong size)
    {
        byte* memory = (byte*)Marshal.AllocHGlobal((IntPtr)(long)size);
        for (ulong i = 0; i < size; i++)
            memory[i] = 0;
        return memory;
    }

    /// <summary>
    /// A zeroed T in native memory; delete frees it.
    /// </summary>
    internal static unsafe T* @new<T>() where T : unmanaged
    {
        return (T*)@new((ulong)sizeof(T));
    }

    internal static unsafe void* @new(int size)
    {
        return @new((ulong)size);
    }

    internal static unsafe void delete(void* pointer)
    {
        if (pointer != null)
            Marshal.FreeHGlobal((IntPtr)pointer);
    }

    internal static unsafe void delete(void* pointer, ulong size)
    {
        delete(pointer);
    }

    /// <summary>
    /// Builds the encoder base's pimpl: its first word takes a new 8-byte block.
    /// </summary>
    internal static unsafe GarriTor.Encoder.APVideoEncoderBasePimpl* cqw(GarriTor.Encoder.APVideoEncoderBasePimpl* pimpl)
    {
        *(long*)pimpl = (long)@new(8uL);
        return pimpl;
    }

    internal static unsafe void te_free(sbyte* pointer)
    {
        delete(pointer);
    }

    internal static unsafe void __ExceptionPtrCopy(void* destination, void* source)
    {
        Buffer.MemoryCopy(source, destination, sizeof(std.exception_ptr), sizeof(std.exception_ptr));
    }

    internal static unsafe void __ExceptionPtrDestroy(void* target)
    {
        for (int i = 0; i < sizeof(std.exception_ptr); i++)
            ((byte*)target)[i] = 0;
    }
}
