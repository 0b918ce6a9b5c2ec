using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Opaque native structs, sized for this 64-bit host. The code reaches their fields by offset.

[StructLayout(LayoutKind.Sequential, Size = 216)]
internal struct _iobuf
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _LARGE_INTEGER
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __std_exception_data
{
}

// One GCHandle slot.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct StringHandle
{
}

// io at 0, pool at 8, peeked id at 16 and size at 24, ancestors at 32, track count at 224.
[StructLayout(LayoutKind.Sequential, Size = 232)]
internal struct nestegg
{
}

// Read status at 0, seek status at 4, tell at 8, FILE* at 16.
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct nestegg_io
{
}

// Track at 0, timestamp at 8, first frame at 16.
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct nestegg_packet
{
}

// Data at 0, length at 8, next frame at 16.
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct frame
{
}

// The previous node at 0.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct list_node
{
}

// Position at 0, ancestors at 8, peeked id at 16 and size at 24.
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct saved_state
{
}

internal enum vint_mask
{
    MASK_NONE,
    MASK_FIRST_BIT
}

internal enum __scrt_native_startup_state
{
    __scrt_native_startup_state_unknown
}

// libvpx 1.12 on 64-bit Linux.
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct vpx_codec_ctx
{
}

[StructLayout(LayoutKind.Sequential, Size = 504)]
internal struct vpx_codec_enc_cfg
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct vpx_codec_dec_cfg
{
}

[StructLayout(LayoutKind.Sequential, Size = 136)]
internal struct vpx_image
{
}

[StructLayout(LayoutKind.Sequential, Size = 136)]
internal struct vpx_codec_cx_pkt
{
}

internal struct vpx_codec_iface
{
}

internal enum vpx_codec_err_t
{
    VPX_CODEC_OK,
    VPX_CODEC_ERROR,
    VPX_CODEC_MEM_ERROR,
    VPX_CODEC_ABI_MISMATCH,
    VPX_CODEC_INCAPABLE,
    VPX_CODEC_UNSUP_BITSTREAM,
    VPX_CODEC_UNSUP_FEATURE,
    VPX_CODEC_CORRUPT_FRAME,
    VPX_CODEC_INVALID_PARAM
}

internal enum vpx_img_fmt
{
    VPX_IMG_FMT_I420 = 258
}

namespace VP8
{
    // A cue: 32-bit time at 0, 64-bit position at 8.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct cue_entry
    {
    }
}

namespace CrtImplementationDetails
{
    internal enum Progress
    {
        Uninitialized,
        Started,
        Initialized
    }

    // The message handle (a StringHandle) at 0.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal Exception NestedException { get; }

        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    /// <summary>
    /// Runs the handlers, newest first and once, when the domain unloads or the process exits.
    /// </summary>
    internal class ModuleUninitializer
    {
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly List<EventHandler> handlers = new List<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (handlers)
            {
                for (int i = handlers.Count - 1; i >= 0; i--)
                {
                    handlers[i](source, arguments);
                }
                handlers.Clear();
            }
        }
    }

    // Marks this module, so that tokens resolve against it.
    internal class ThisModule
    {
    }
}
