/*
 * Declares imports of the C runtime, kernel32 and the vpx codec library, and builds on them two
 * groups of helpers. The first group is a pooled allocator plus readers for EBML integers, Xiph
 * lace sizes, strings and packet frames, all working through a stdio FILE* held inside an io
 * record. The second group is module start-up and shutdown. The static constructor runs
 * Initialize, which counts the load and sets up a per-process and a per-app-domain exit list, each
 * holding a reference on a shared GCHandle lock. DomainUnload or Cleanup later runs those lists
 * newest first and releases the lock references. A GCHandle-held message string tracks the current
 * start-up stage, so a failure reports the step that failed.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Runtime.ConstrainedExecution;

partial class Module1
{
    /// <summary>
    /// Only ResetVtablesProgress touches this field here; it puts it back to Uninitialized.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress vtablesProgress;

    /// <summary>
    /// DomainUnload sets this to 1 with Interlocked.Exchange, so only the first unload call for a
    /// load goes on to tear down.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress nativeProgress;

    /// <summary>
    /// Set to 1 as the last step of InitializeAppDomain; while it is 0, DomainUnload returns at
    /// once and leaves a half-built domain alone.
    /// </summary>
    [FixedAddressValueType]
    internal static int entered;

    /// <summary>
    /// Started just before _initatexit_m and Initialized right after, so an exception inside the
    /// call leaves it at Started.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perProcessProgress;

    /// <summary>
    /// Holds the result of AppDomain.IsDefaultAppDomain from InitializeAppDomain.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    /// <summary>
    /// Same Started/Initialized bracket as perProcessProgress, around _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perAppDomainProgress;

    // The exit lists are void**: Mono cannot compile a pointer to a function pointer type.
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    /// <summary>
    /// The shared lock's GCHandle in IntPtr form; null means no handle has been allocated yet, or
    /// FreeLockHandle has released it.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// One reference per exit list set up through EnterLock; RunExitList gives each back through
    /// ExitLock, and reaching zero frees lockHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;

    /// <summary>
    /// A value of 0 means the list was never set up or has already run; RunExitList checks this
    /// before touching the pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Kept in EncodePointer form, like its end pointer; RunExitList decodes both before walking
    /// the list.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    // Live initializations; the last one out uninitializes the default domain.
    internal static int initializationCount;

    /// <summary>
    /// NeedsInitialization reads this flag. It is true after InitializePerProcess and false again
    /// after UninitializeDefaultDomain.
    /// </summary>
    internal static bool initializedPerProcess;

    internal static bool initializedNative;

    internal static bool initializedNativeHere;

    /// <summary>
    /// ManagedUnload tears down the per-process part only when this is set, and
    /// InitializePerProcess is what sets it.
    /// </summary>
    internal static bool enteredDefaultDomain;

    // The per-process exit list: encoded start and end, and its size.
    internal static unsafe void** __onexitbegin_m;

    internal static unsafe void** __onexitend_m;

    /// <summary>
    /// 32 after _initatexit_m; 0 tells RunExitList there is nothing to run.
    /// </summary>
    internal static uint __exit_list_size;

    // No DllMain call is under way.
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// NeedsInitialization compares this with the unknown state, and UninitializeDefaultDomain sets
    /// it back to unknown.
    /// </summary>
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>
    /// The module's start: runs once, on first use of the module.
    /// </summary>
    [SecuritySafeCritical]
    static unsafe Module1()
    {
        // A stack value whose first field holds the GCHandle for the stage message; it must not
        // outlive this constructor.
        CrtImplementationDetails.LanguageSupport languageSupport;
        // This must come before Initialize, because every stage writes its message through the
        // handle allocated here.
        ConstructLanguageSupport(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            // The handle is freed on both paths. A thrown ModuleLoadException already carries the
            // message as a string, so freeing the handle loses nothing.
            DestroyLanguageSupport(&languageSupport);
        }
    }

    /// <summary>
    /// Paired with EncodePointer; the exit-list pointers are stored encoded and can be used only
    /// after passing through here.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint="EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Blocks handed to this free must come from the same runtime's malloc, calloc or realloc.
    /// Reallocate and the packet and context teardown all go through it.
    /// </summary>
    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(uint p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* realloc(void* p0, uint p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* calloc(uint p0, uint p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    /// <summary>
    /// Returns a 32-bit offset, -1 on failure; SaveState treats any negative value as an error.
    /// </summary>
    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ftell(_iobuf* p0);

    /// <summary>
    /// Takes a 32-bit offset, so StdioSeek narrows its long offset to int before calling.
    /// </summary>
    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fseek(_iobuf* p0, int p1, int p2);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int feof(_iobuf* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ferror(_iobuf* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncat_s(sbyte* p0, uint p1, sbyte* p2, uint p3);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// Codec entry points from the vpx library, called with cdecl and with the native return value
    /// kept as-is (PreserveSig).
    /// </summary>
    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_image* vpx_codec_get_frame(vpx_codec_ctx* p0, void** p1);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_decode(vpx_codec_ctx* p0, byte* p1, uint p2, void* p3, int p4);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_iface* vpx_codec_vp8_dx();

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_dec_init_ver(vpx_codec_ctx* p0, vpx_codec_iface* p1, vpx_codec_dec_cfg* p2, int p3, int p4);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_cx_pkt* vpx_codec_get_cx_data(vpx_codec_ctx* p0, void** p1);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_encode(vpx_codec_ctx* p0, vpx_image* p1, long p2, uint p3, int p4, uint p5);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_destroy(vpx_codec_ctx* p0);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void vpx_img_free(vpx_image* p0);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_enc_init_ver(vpx_codec_ctx* p0, vpx_codec_iface* p1, vpx_codec_enc_cfg* p2, int p3, int p4);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* vpx_codec_err_to_string(vpx_codec_err_t p0);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_iface* vpx_codec_vp8_cx();

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_codec_err_t vpx_codec_enc_config_default(vpx_codec_iface* p0, vpx_codec_enc_cfg* p1, uint p2);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe vpx_image* vpx_img_alloc(vpx_image* p0, vpx_img_fmt p1, uint p2, uint p3, uint p4);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* vpx_codec_version_str();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* newArray(uint p0);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void deleteArray(void* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void deleteArray(void* p0, uint p1);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* vpx_codec_error_detail(vpx_codec_ctx* p0);

    [DllImport(@"vpx", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* vpx_codec_error(vpx_codec_ctx* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fclose(_iobuf* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _fileno(_iobuf* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int _setmode(int p0, int p1);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void exit(int p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void rewind(_iobuf* p0);

    /// <summary>
    /// Both return nonzero on success and write a 64-bit count into the _LARGE_INTEGER.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int QueryPerformanceCounter(_LARGE_INTEGER* p0);

    [DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int QueryPerformanceFrequency(_LARGE_INTEGER* p0);

    /// <summary>
    /// Returns the runtime's standard stream for an index: 0 for input, 1 for output, 2 for error.
    /// </summary>
    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe _iobuf* __acrt_iob_func(uint p0);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// Blocks the calling thread for the given number of milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport(@"msvcrt", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Makes a root block with no parent. Unlike AllocateInPool it leaves the payload unzeroed, and
    /// the result can serve as a pool for later blocks.
    /// </summary>
    internal static unsafe void* h_malloc(uint len)
    {
        return halloc(null, len);
    }

    /// <summary>
    /// Frees ptr and every block attached under it. ptr must come from halloc, because halloc steps
    /// back 24 bytes to reach the header.
    /// </summary>
    internal static unsafe void h_free(void* ptr)
    {
        halloc(ptr, 0);
    }

    /// <summary>
    /// A size of 0 frees ptr and returns null; otherwise it reallocates. Following standard
    /// realloc, a null ptr with a nonzero n acts as a fresh allocation.
    /// </summary>
    internal static unsafe void* Reallocate(void* ptr, uint n)
    {
        if (n != 0)
        {
            return realloc(ptr, n);
        }
        free(ptr);
        return null;
    }

    /// <summary>
    /// A hierarchical allocator over Reallocate. A null ptr allocates a block of len bytes; a len of 0
    /// frees ptr and every block attached under it.
    /// </summary>
    internal static unsafe void* halloc(void* ptr, uint len)
    {
        void** block;
        // A 24-byte header comes first: the first child at 0, the next sibling at 8, and at 16 the
        // slot that points at this block (the parent's first-child field or a sibling's next).
        if (ptr == null)
        {
            // The request is len plus the 24-byte header. For example, len 10 asks Reallocate for
            // 34 bytes, and the caller gets the address 24 bytes past the start.
            block = (void**)Reallocate(null, len + 24);
            if (block == null)
            {
                return null;
            }
            // A new block starts with no children, no sibling and no back slot, so it is a root
            // until AllocateInPool links it.
            block[0] = null;
            block[1] = null;
            block[2] = null;
            return (void*)((nint)block + 24);
        }
        // Only freeing is asked of an existing block.
        if (len != 0)
        {
            return null;
        }
        // ptr is the payload address that halloc returned, so its header sits 24 bytes before it.
        block = (void**)((nint)ptr - 24);
        // Each child unlinks itself as it goes, so the first child is freed until none is left.
        while (block[0] != null)
        {
            // Each recursive free rewrites block[0] to the next sibling, so the loop always frees
            // the current first child until the list is empty.
            halloc((void*)((nint)block[0] + 24), 0);
        }
        // Example: parent P has children A then B. Freeing A writes B into P's first-child slot
        // and points B's back slot at that slot. A root block has a null back slot and skips this
        // step.
        if (block[2] != null)
        {
            *(void**)block[2] = block[1];
            if (block[1] != null)
            {
                ((void**)block[1])[2] = block[2];
            }
        }
        // Frees the whole allocation, header included, through the size-0 path of Reallocate.
        Reallocate(block, 0);
        return null;
    }

    /// <summary>
    /// A zeroed block of size bytes attached under pool, so that it is freed with pool.
    /// </summary>
    internal static unsafe void* AllocateInPool(uint size, void* pool)
    {
        void* ptr;
        void** block;
        void** parent;
        uint num;
        // halloc sets up the header; only the payload is zeroed below, one byte at a time.
        ptr = halloc(null, size);
        if (ptr == null)
        {
            return null;
        }
        for (num = 0; num < size; num++)
        {
            ((byte*)ptr)[num] = 0;
        }
        // With a null pool the block stays a standalone root, which must be freed on its own with
        // h_free.
        if (pool != null)
        {
            block = (void**)((nint)ptr - 24);
            parent = (void**)((nint)pool - 24);
            // The new block becomes the parent's first child.
            block[1] = parent[0];
            if (parent[0] != null)
            {
                ((void**)parent[0])[2] = &block[1];
            }
            parent[0] = block;
            // parent, taken as void**, is the address of parent[0], the first-child slot that now
            // points at this block. Freeing this block will write its next sibling there.
            block[2] = parent;
        }
        return ptr;
    }

    /// <summary>
    /// Reads an EBML variable-length integer. The highest set bit of the first byte gives the
    /// length, 1 to 8 bytes; MASK_FIRST_BIT clears that marker bit, MASK_NONE keeps it. Returns 1,
    /// or the read's 0 or -1; a zero first byte is an error, -1.
    /// </summary>
    internal static unsafe int ReadVint(nestegg_io* io, ulong* value, ulong* length, vint_mask maskflag)
    {
        byte b;
        int num;
        ulong len, mask;
        // A first byte that cannot be read ends the call with StdioRead's 0 (end of file) or -1
        // (error).
        num = StdioRead(io, &b, 1);
        if (num != 1)
        {
            return num;
        }
        len = 1;
        mask = 0x80;
        // Finds the marker bit by scanning from the top. For example, 0x40 fails 0x80 and matches
        // 0x40, so the length is 2. A zero first byte reaches len 8 with no match and returns -1.
        while ((b & mask) == 0)
        {
            if (len == 8)
            {
                return -1;
            }
            len++;
            mask >>= 1;
        }
        if (length != null)
        {
            *length = len;
        }
        // Example: first byte 0x81 has length 1. With MASK_FIRST_BIT the value is 1; with
        // MASK_NONE it stays 0x81, which is how element ids keep their marker.
        if (maskflag == vint_mask.MASK_FIRST_BIT)
        {
            b = (byte)(b & ~mask);
        }
        *value = b;
        // The other bytes follow, most significant first.
        while (--len != 0)
        {
            num = StdioRead(io, &b, 1);
            if (num != 1)
            {
                return num;
            }
            *value = (*value << 8) | b;
        }
        return 1;
    }

    /// <summary>
    /// Reads a Xiph lace value: bytes are added up until one below 255, which counts too. consumed
    /// grows by the bytes read. Returns 1, or the read's 0 or -1.
    /// </summary>
    internal static unsafe int ReadXiphLaceValue(nestegg_io* io, ulong* value, uint* consumed)
    {
        byte b;
        int num;
        *value = 0;
        // Example: bytes 255, 255, 10 give a value of 520 and add 3 to consumed. consumed is not
        // reset here, so the caller sets its start.
        do
        {
            num = StdioRead(io, &b, 1);
            if (num != 1)
            {
                return num;
            }
            *consumed += 1;
            *value += b;
        }
        while (b == 255);
        return 1;
    }

    /// <summary>
    /// The io record holds the last read status as an int at offset 0 and the FILE* at offset 16.
    /// The status is written on every outcome.
    /// </summary>
    internal static unsafe int StdioRead(nestegg_io* io, void* buffer, uint length)
    {
        _iobuf* b;
        b = *(_iobuf**)((nint)io + 16);
        // With an item size of 1, fread returns a byte count, so anything less than length is a
        // short read.
        if (fread(buffer, 1, length, b) < length)
        {
            // The error flag is checked before end of file, so a stream with both flags set
            // reports -1.
            if (ferror(b) != 0)
            {
                *(int*)io = -1;
                return -1;
            }
            if (feof(b) != 0)
            {
                *(int*)io = 0;
                return 0;
            }
        }
        *(int*)io = 1;
        return 1;
    }

    /// <summary>
    /// whence follows the C values 0, 1 and 2 (from start, from current, from end). Any other value
    /// is passed through unchanged. Returns 0 on success, -1 on failure.
    /// </summary>
    internal static unsafe int StdioSeek(nestegg_io* io, long offset, int whence)
    {
        int num, num2;
        void* ptr;
        ptr = *(void**)((nint)io + 16);
        num = whence;
        switch (whence)
        {
        case 0:
            num = 0;
            break;
        case 1:
            num = 1;
            break;
        case 2:
            num = 2;
            break;
        }
        num2 = -1;
        if (fseek((_iobuf*)ptr, (int)offset, num) == 0)
        {
            // Turns -1 into 0, since ~(-1) == 0, so success yields 0.
            num2 = ~num2;
        }
        *(int*)((nint)io + 4) = num2;
        return num2;
    }

    internal static unsafe int ReadString(nestegg* ctx, sbyte** val, ulong length)
    {
        sbyte* ptr;
        int num;
        // Rejects zero lengths and lengths above 1048576 bytes before allocating anything.
        if (length == 0 || length > 1048576)
        {
            return -1;
        }
        // One extra byte holds the terminator. The block hangs from the context's pool at offset
        // 8, so it is freed with the pool; this also covers a failed read, which leaves the block
        // behind.
        ptr = (sbyte*)AllocateInPool((uint)(length + 1), *(void**)((nint)ctx + 8));
        // The io record is the context's first field.
        num = StdioRead(*(nestegg_io**)ctx, ptr, (uint)length);
        if (num != 1)
        {
            return num;
        }
        // Terminates the string at the exact length read; bytes inside the string are not checked
        // for zeros.
        ptr[length] = 0;
        *val = ptr;
        return 1;
    }

    internal static unsafe int SaveState(nestegg* ctx, saved_state* s)
    {
        nestegg_io* ptr;
        long num;
        ptr = *(nestegg_io**)ctx;
        // Reads the current offset of the io's FILE*. The value is also cached at offset 8 of io
        // and stored as the first field of s.
        num = ftell(*(_iobuf**)((nint)ptr + 16));
        *(long*)((nint)ptr + 8) = num;
        *(long*)s = num;
        if (*(long*)s < 0)
        {
            return -1;
        }
        *(nint*)((nint)s + 8) = *(nint*)((nint)ctx + 32);
        *(long*)((nint)s + 16) = *(long*)((nint)ctx + 16);
        *(long*)((nint)s + 24) = *(long*)((nint)ctx + 24);
        return 0;
    }

    internal static unsafe int RestoreState(nestegg* ctx, saved_state* s)
    {
        // Seeks to the saved absolute offset (whence 0). The context fields are restored only when
        // the seek succeeds, so a failed seek leaves ctx as it was.
        if (StdioSeek(*(nestegg_io**)ctx, *(long*)s, 0) == 0)
        {
            *(nint*)((nint)ctx + 32) = *(nint*)((nint)s + 8);
            *(long*)((nint)ctx + 16) = *(long*)((nint)s + 16);
            *(long*)((nint)ctx + 24) = *(long*)((nint)s + 24);
            return 0;
        }
        return -1;
    }

    internal static unsafe int PeekElement(nestegg* ctx, ulong* id, ulong* size)
    {
        int num;
        ulong num3;
        // Offsets 16 and 24 of ctx cache the last element's id and size.
        num3 = *(ulong*)((nint)ctx + 16);
        // When both cached values are nonzero, the element is returned without reading, so
        // repeated peeks do not advance the stream. A zero id or zero size always forces a fresh
        // read.
        if (num3 != 0 && *(long*)((nint)ctx + 24) != 0)
        {
            if (id != null)
            {
                *id = num3;
            }
            if (size != null)
            {
                *(long*)size = *(long*)((nint)ctx + 24);
            }
            return 1;
        }
        // The id is read with MASK_NONE and keeps its marker bit; the size uses MASK_FIRST_BIT.
        // For example, bytes 0x81 0x82 give id 0x81 and size 2.
        num = ReadVint(*(nestegg_io**)ctx, (ulong*)((nint)ctx + 16), null, vint_mask.MASK_NONE);
        if (num != 1)
        {
            return num;
        }
        num = ReadVint(*(nestegg_io**)ctx, (ulong*)((nint)ctx + 24), null, vint_mask.MASK_FIRST_BIT);
        if (num != 1)
        {
            return num;
        }
        if (id != null)
        {
            *(long*)id = *(long*)((nint)ctx + 16);
        }
        if (size != null)
        {
            *(long*)size = *(long*)((nint)ctx + 24);
        }
        return 1;
    }

    /// <summary>
    /// Fills sizes with n entries, so the array must hold n values. read counts the lace bytes
    /// consumed and is checked against block, the byte budget of the block.
    /// </summary>
    internal static unsafe int ReadLacingSizes(nestegg_io* io, uint block, uint* read, ulong n, ulong* sizes)
    {
        uint num;
        ulong num2;
        ulong* ptr;
        int num3;
        uint alreadyRead;
        num = 0;
        num2 = 0;
        // n counts every frame in the lace and must be at least 1; the loop reads only the n - 1
        // stored sizes.
        n--;
        ptr = sizes;
        while (n != 0)
        {
            if ((num3 = ReadXiphLaceValue(io, ptr, read)) != 1)
            {
                return num3;
            }
            num2 += *ptr;
            num++;
            ptr = (ulong*)((nint)ptr + 8);
            n--;
        }
        // Example: n 3, block 100, read starts at 4, laces 20 and 30. read becomes 6, and 6 + 50
        // <= 100, so the last size is 100 - 6 - 50 = 44.
        alreadyRead = *read;
        if (alreadyRead + num2 > block)
        {
            return -1;
        }
        *(long*)((nint)sizes + (int)(num * 8)) = block - alreadyRead - (long)num2;
        return 1;
    }

    internal static unsafe void nestegg_destroy(nestegg* ctx)
    {
        list_node* ptr;
        // The list at offset 32 is linked through each node's first field.
        if (*(nint*)((nint)ctx + 32) != 0)
        {
            while (true)
            {
                // The head is detached and the next pointer saved before the node is freed, so no
                // freed memory is read.
                ptr = *(list_node**)((nint)ctx + 32);
                *(nint*)((nint)ctx + 32) = *(nint*)ptr;
                free(ptr);
                if (*(nint*)((nint)ctx + 32) == 0)
                {
                    break;
                }
            }
        }
        // Freeing the pool at offset 8 releases every block attached through AllocateInPool, such
        // as strings from ReadString. Then the io record at offset 0 is freed, and the context
        // last.
        h_free(*(void**)((nint)ctx + 8));
        free(*(void**)ctx);
        free(ctx);
    }

    /// <summary>
    /// Copies the count stored at offset 224 of ctx; it always returns 0.
    /// </summary>
    internal static unsafe int nestegg_track_count(nestegg* ctx, uint* tracks)
    {
        *tracks = *(uint*)((nint)ctx + 224);
        return 0;
    }

    internal static unsafe void nestegg_free_packet(nestegg_packet* pkt)
    {
        frame* ptr;
        // Frames form a list linked through offset 16. Each frame's data buffer at offset 0 is
        // freed before the frame itself, and the packet is freed only after the whole list.
        if (*(nint*)((nint)pkt + 16) != 0)
        {
            while (true)
            {
                ptr = *(frame**)((nint)pkt + 16);
                *(nint*)((nint)pkt + 16) = *(nint*)((nint)ptr + 16);
                free(*(void**)ptr);
                free(ptr);
                if (*(nint*)((nint)pkt + 16) == 0)
                {
                    break;
                }
            }
        }
        free(pkt);
    }

    /// <summary>
    /// The track is stored as a 64-bit value at offset 0 of the packet and truncated to uint here.
    /// </summary>
    internal static unsafe int nestegg_packet_track(nestegg_packet* pkt, uint* track)
    {
        *track = (uint)(*(long*)pkt);
        return 0;
    }

    /// <summary>
    /// The timestamp is the 64-bit value at offset 8 of the packet; it always returns 0.
    /// </summary>
    internal static unsafe int nestegg_packet_tstamp(nestegg_packet* pkt, ulong* tstamp)
    {
        *tstamp = *(ulong*)((nint)pkt + 8);
        return 0;
    }

    /// <summary>
    /// Counts the frames by walking the links at offset 16. A packet with no frames gives 0.
    /// </summary>
    internal static unsafe int nestegg_packet_count(nestegg_packet* pkt, uint* count)
    {
        frame* ptr;
        ptr = *(frame**)((nint)pkt + 16);
        *count = 0;
        if (ptr != null)
        {
            while (true)
            {
                (*count)++;
                ptr = *(frame**)((nint)ptr + 16);
                if (ptr == null)
                {
                    break;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// item is zero-based. With three frames, item 1 returns the second frame's data pointer and
    /// its length from offset 8. Item 3 or higher returns -1 and leaves data null and length 0.
    /// </summary>
    internal static unsafe int nestegg_packet_data(nestegg_packet* pkt, uint item, byte** data, uint* length)
    {
        frame* ptr;
        uint num;
        ptr = *(frame**)((nint)pkt + 16);
        num = 0;
        *data = null;
        *length = 0;
        while (ptr != null)
        {
            if (num == item)
            {
                *data = *(byte**)ptr;
                *length = *(uint*)((nint)ptr + 8);
                return 0;
            }
            num++;
            ptr = *(frame**)((nint)ptr + 16);
        }
        return -1;
    }

    /// <summary>
    /// The span is measured in bytes from the pointer difference, and memmove allows the ranges to
    /// overlap. The result points just past the last byte written: copying 10 bytes to Dest returns
    /// Dest + 10.
    /// </summary>
    internal static unsafe byte* CopySignedBytes(sbyte* _First, sbyte* _Last, byte* _Dest)
    {
        uint num;
        num = (uint)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (byte*)((int)num + (nint)_Dest);
    }

    internal static unsafe byte* CopyBytes(byte* _First, byte* _Last, byte* _Dest)
    {
        uint num;
        num = (uint)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (byte*)((int)num + (nint)_Dest);
    }

    /// <summary>
    /// The byte count covers whole entries, so the returned pointer lands one entry past the last
    /// one copied.
    /// </summary>
    internal static unsafe VP8.cue_entry* CopyCueEntries(VP8.cue_entry* _First, VP8.cue_entry* _Last, VP8.cue_entry* _Dest)
    {
        uint num;
        num = (uint)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (VP8.cue_entry*)((int)num + (nint)_Dest);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Carries both the exception that stopped loading and the one raised while cleaning up
        // after it.
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Hands the handler to ModuleUninitializer; InitializeUninitializer registers DomainUnload
    /// this way.
    /// </summary>
    internal static void RegisterModuleUninitializer(System.EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid ToGuid(_GUID* guid)
    {
        // Reads the 16-byte native GUID in its field layout: a 32-bit value, two 16-bit values,
        // then 8 single bytes, all in host byte order.
        return new Guid(*(uint*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // The starting value, uint.MaxValue, makes this true. Only a reason of 0 or 1 makes it
        // false.
        return __scrt_native_dllmain_reason > 1;
    }

    [SecuritySafeCritical]
    internal static unsafe int DoNothing(void* cookie)
    {
        // Ignores cookie and returns 0; it has the same int (void*) shape as
        // UninitializeDefaultDomain.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // HasPerProcess is true and HasNative is false, so this reduces to !initializedPerProcess.
        // It is true on first load, false after InitializePerProcess, and true again after
        // UninitializeDefaultDomain.
        return HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_state_unknown;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return enteredDefaultDomain;
    }

    /// <summary>
    /// Each Reset method puts one start-up flag or progress field back to its starting value.
    /// </summary>
    internal static void ResetEntered()
    {
        entered = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = CrtImplementationDetails.Progress.Uninitialized;
    }

    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = CrtImplementationDetails.Progress.Uninitialized;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = CrtImplementationDetails.Progress.Uninitialized;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.Uninitialized;
    }

    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* pThis)
    {
        // The message is set first, so any failure inside InitializePerProcess is reported with
        // it.
        _ = SetHandleString((StringHandle*)pThis, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializePerProcess();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* pThis)
    {
        _ = SetHandleString((StringHandle*)pThis, "The C++ module failed to load during registration for the unload events.\n");
        // From here on, an app-domain unload calls DomainUnload.
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static unsafe void InitializeAppDomain(CrtImplementationDetails.LanguageSupport* pThis)
    {
        _ = SetHandleString((StringHandle*)pThis, "The C++ module failed to load during appdomain initialization.\n");
        // Stored for this domain; NeedsInitialization does not read it.
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        // Only the first load does the per-process part. Later loads in the same process find
        // initializedPerProcess already set.
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(pThis);
        }
        _ = SetHandleString((StringHandle*)pThis, "The C++ module failed to load while setting up the appdomain exit list.\n");
        // The exit list is set up before DomainUnload is registered, so a registered handler
        // always has a list to run.
        perAppDomainProgress = CrtImplementationDetails.Progress.Started;
        _initatexit_app_domain();
        perAppDomainProgress = CrtImplementationDetails.Progress.Initialized;
        InitializeUninitializer(pThis);
        // Set last, so DomainUnload does nothing for a domain whose setup stopped partway.
        entered = 1;
    }

    /// <summary>
    /// The default domain's part: the per-process exit list.
    /// </summary>
    [SecurityCritical]
    internal static void InitializePerProcess()
    {
        // An exception in _initatexit_m leaves the flags below unset and the progress at Started.
        perProcessProgress = CrtImplementationDetails.Progress.Started;
        _initatexit_m();
        perProcessProgress = CrtImplementationDetails.Progress.Initialized;
        initializedPerProcess = true;
        // This flag is what lets ManagedUnload tear the per-process part down later.
        enteredDefaultDomain = true;
    }

    // There is a per-process part: the exit list.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    // A managed module has no native initializers.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return false;
    }

    [SecurityCritical]
    internal static unsafe void ManagedUnload()
    {
        // The null cookie is ignored by UninitializeDefaultDomain.
        if (NeedsUninitialization())
        {
            UninitializeDefaultDomain(null);
        }
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        // Runs this domain's exit list newest first and releases its lock reference.
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        // The per-process exit list runs before the flags are cleared, so its callbacks see the
        // module still marked as set up.
        _exit_callback();
        // Clearing this makes NeedsInitialization true again, so a later load sets the per-process
        // part up afresh.
        initializedPerProcess = false;
        if (initializedNativeHere)
        {
            _cexit();
            // Setting the native startup state back to unknown lets NeedsInitialization report
            // true again. Clearing initializedNativeHere means _cexit runs at most once per setup.
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_state_unknown;
            initializedNativeHere = false;
        }
        initializedNative = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // A domain whose InitializeAppDomain did not finish has entered 0 and is skipped.
        if (entered == 0)
        {
            return;
        }
        // Only the first caller gets 0 back from the exchange; any repeat unload call returns
        // here.
        if (Interlocked.Exchange(ref uninitialized, 1) != 0)
        {
            return;
        }
        bool shouldCallManagedUnload;
        // Every domain decrements the shared count and runs its own exit callbacks, but only the
        // one that brings the count to zero goes on to ManagedUnload.
        shouldCallManagedUnload = Interlocked.Decrement(ref initializationCount) == 0;
        // The app-domain list runs even when other loads remain, because it belongs to this domain
        // alone.
        UninitializeAppDomain();
        if (!shouldCallManagedUnload)
        {
            return;
        }
        ManagedUnload();
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void Cleanup(CrtImplementationDetails.LanguageSupport* pThis, Exception innerException)
    {
        // Undoes a load that failed after initializationCount was raised, mirroring DomainUnload
        // without its entered and uninitialized checks.
        try
        {
            bool shouldCallManagedUnload;
            shouldCallManagedUnload = Interlocked.Decrement(ref initializationCount) == 0;
            UninitializeAppDomain();
            if (shouldCallManagedUnload)
            {
                ManagedUnload();
            }
        }
        catch (Exception nestedException)
        {
            // A second failure here is wrapped together with the first, so neither is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* pThis)
    {
        // Allocates the GCHandle that the SetHandleString calls will fill.
        AllocateHandle((StringHandle*)pThis);
        return pThis;
    }

    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* pThis)
    {
        // Frees the handle and zeroes the field, so the structure no longer names a live handle.
        FreeHandle((StringHandle*)pThis);
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* pThis)
    {
        bool cleanupModuleEventsRegistration = false;
        // Prepares the constrained regions so the finally blocks below are ready to run.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            _ = SetHandleString((StringHandle*)pThis, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with work in finally keeps the increment and the flag together: a
            // thread abort cannot land between them.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref initializationCount);
                cleanupModuleEventsRegistration = true;
            }
            // Each stage inside writes its own message first, so a failure reports the last stage
            // reached.
            InitializeAppDomain(pThis);
        }
        catch (Exception ex)
        {
            // Cleanup runs only when the count was raised, which keeps initializationCount
            // balanced.
            if (cleanupModuleEventsRegistration)
            {
                Cleanup(pThis, ex);
            }
            // The message comes from the handle, so it names the stage that failed, for example
            // the exit-list setup.
            ThrowModuleLoadException(GetHandleString((StringHandle*)pThis), ex);
        }
        catch
        {
            if (cleanupModuleEventsRegistration)
            {
                Cleanup(pThis, null);
            }
            ThrowModuleLoadException(GetHandleString((StringHandle*)pThis), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetHandleString(StringHandle* pThis)
    {
        GCHandle gCHandle;
        // The GCHandle value is kept in the first field of the StringHandle. AllocateHandle creates it
        // with a null target, and SetHandleString only replaces that target.
        gCHandle = (GCHandle)new IntPtr(*(int*)pThis);
        // Gives null if no message has been set since AllocateHandle.
        return (string)gCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static StringHandle* SetHandleString(StringHandle* pThis, string t)
    {
        GCHandle gCHandle;
        gCHandle = (GCHandle)new IntPtr(*(int*)pThis);
        // Replaces the target only, so the handle value in the structure stays the same.
        gCHandle.Target = t;
        return pThis;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHandle(StringHandle* pThis)
    {
        GCHandle gCHandle;
        gCHandle = (GCHandle)new IntPtr(*(int*)pThis);
        // The handle must not be used after this; the zeroed field marks it as gone.
        gCHandle.Free();
        *(int*)pThis = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static StringHandle* AllocateHandle(StringHandle* pThis)
    {
        IntPtr value;
        // A normal handle with a null target; the target is set later by SetHandleString.
        value = (IntPtr)GCHandle.Alloc(null);
        *(void**)pThis = value.ToPointer();
        return pThis;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLock()
    {
        if (lockHandle != null)
        {
            // Returns the handle boxed as a ValueType, so callers can tell null (no handle) from a
            // handle.
            return (ValueType)GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void SetLock(object value)
    {
        // Clearing lockHandle first makes SetLockTarget allocate a new handle rather than retarget
        // the old one.
        lockHandle = null;
        SetLockTarget(value);
    }

    [SecurityCritical]
    internal static unsafe void SetLockTarget(object value)
    {
        ValueType lockValue;
        GCHandle gCHandle;
        lockValue = GetLock();
        // The handle is allocated the first time; after that only its target changes.
        if (lockValue == null)
        {
            lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
            return;
        }
        gCHandle = (GCHandle)lockValue;
        gCHandle.Target = value;
    }

    [SecurityCritical]
    internal static object GetLockTarget()
    {
        ValueType lockValue;
        // Gives null both when there is no handle and when the handle's target is null.
        lockValue = GetLock();
        if (lockValue == null)
        {
            return null;
        }
        return ((GCHandle)lockValue).Target;
    }

    [SecurityCritical]
    internal static unsafe void FreeLockHandle()
    {
        ValueType lockValue;
        lockValue = GetLock();
        if (lockValue != null)
        {
            ((GCHandle)lockValue).Free();
            // Cleared so that GetLock reports no handle and a later AddLockRef allocates a new
            // one.
            lockHandle = null;
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        // The lock counts as ready only when the handle exists and still has a target.
        if (GetLockTarget() == null)
        {
            return false;
        }
        return true;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockRef()
    {
        if (!IsLockInitialized())
        {
            // The first reference creates the lock object and restarts the count. For example,
            // _initatexit_m brings it to 1 and _initatexit_app_domain to 2.
            SetLock(new object());
            lockRefCount = 0;
        }
        lockRefCount++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RemoveLockRef()
    {
        // Continuing the example: the app-domain list's ExitLock drops the count to 1, and the
        // per-process list's ExitLock drops it to 0, which frees the handle.
        lockRefCount--;
        // Only the call that brings the count to zero reaches FreeLockHandle.
        if (lockRefCount != 0)
        {
            return;
        }
        FreeLockHandle();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterLock()
    {
        // The reference is taken even when the result is false.
        AddLockRef();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        RemoveLockRef();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int num;
        num = 0;
        // Returns 1 when the list is set up and 0 when EnterLock reports no lock.
        if (EnterLock())
        {
            IntPtr value;
            // 128 bytes hold 32 entries, the capacity stored in __exit_list_size, so each slot is 4 bytes wide.
            value = Marshal.AllocHGlobal(128);
            // The list start is kept encoded with EncodePointer and must enteredDefaultDomain through DecodePointer
            // before use. A start equal to the end marks an empty list.
            __onexitbegin_m = (void**)EncodePointer(value.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32;
            num = 1;
        }
        return num;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        // Returns 1 whether or not EnterLock succeeded; only the list fields depend on it.
        if (EnterLock())
        {
            IntPtr value;
            value = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)EncodePointer(value.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    [SecurityCritical]
    internal static unsafe void _exit_callback()
    {
        // Runs the per-process list built by _initatexit_m.
        RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
    }

    [SecurityCritical]
    internal static unsafe void _app_exit_callback()
    {
        // Runs the app-domain list built by _initatexit_app_domain.
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    /// <summary>
    /// Runs an encoded exit list newest first, frees it, clears its fields and releases the lock
    /// reference that _initatexit_* took. A list that was never set up has size 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void RunExitList(ref void** begin, ref void** end, ref uint size)
    {
        void** first, ptr;
        if (size == 0)
        {
            return;
        }
        first = (void**)DecodePointer(begin);
        ptr = (void**)DecodePointer(end);
        // Walks back from the end. With the end at first + 3, it calls slot 2, then 1, then 0. An
        // empty list, where begin equals end, calls nothing but is still freed.
        while (ptr > first)
        {
            ptr--;
            ((delegate*<void>)*ptr)();
        }
        // Freed only after every callback has returned. The fields are then cleared so a second
        // call sees size 0 and returns early.
        Marshal.FreeHGlobal(new IntPtr(first));
        begin = null;
        end = null;
        size = 0;
        // Gives back the reference taken by the _initatexit_* call that built this list.
        ExitLock();
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The module is found through CrtImplementationDetails.ThisModule, so tokens resolve against the module that
        // defines that type.
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle;
        RuntimeMethodHandle runtimeMethodHandle;
        moduleHandle = GetThisModuleHandle();
        // The pointer's value is taken as a 32-bit metadata token and resolved in this module. The
        // result is the method's native entry point, not the token.
        runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        return (delegate*<void*>)runtimeMethodHandle.GetFunctionPointer().ToPointer();
    }
}
