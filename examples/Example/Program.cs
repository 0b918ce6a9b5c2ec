// Prints the DocType of a WebM file's EBML header, then encodes one generated VP8 frame and
// decodes it back.
using System;
using System.Text;

internal static unsafe class Example
{
    private static int Main(string[] args)
    {
        _iobuf* file;
        ulong id, size;
        sbyte* docType = null;
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono Example.exe FILE.webm");
            return 2;
        }
        fixed (byte* name = Encoding.UTF8.GetBytes(args[0] + "\0"), mode = Encoding.ASCII.GetBytes("rb\0"))
        {
            file = Module1.fopen((sbyte*)name, (sbyte*)mode);
        }
        if (file == null)
        {
            Console.Error.WriteLine("cannot open " + args[0]);
            return 1;
        }
        // The context: io at 0 (its FILE* at 16), the string pool at 8.
        nestegg_io* io = (nestegg_io*)Module1.calloc(1, 24);
        *(_iobuf**)((nint)io + 16) = file;
        nestegg* ctx = (nestegg*)Module1.calloc(1, 232);
        *(nestegg_io**)ctx = io;
        *(void**)((nint)ctx + 8) = Module1.h_malloc(0);
        // Enter the EBML header (1A45DFA3) and skip its elements up to the DocType (4282). Each
        // element read clears the peek cache at 16 and 24.
        if (Module1.PeekElement(ctx, &id, &size) == 1 && id == 0x1A45DFA3)
        {
            do
            {
                *(long*)((nint)ctx + 16) = 0;
                *(long*)((nint)ctx + 24) = 0;
                if (Module1.PeekElement(ctx, &id, &size) != 1)
                {
                    break;
                }
            }
            while (id == 0x4282 ? Module1.ReadString(ctx, &docType, size) != 1 : Module1.StdioSeek(io, (long)size, 1) == 0);
        }
        Console.WriteLine("DocType: " + (docType == null ? "(none)" : new string(docType)));
        Module1.fclose(file);
        Module1.nestegg_destroy(ctx);
        return Vp8RoundTrip();
    }

    private static int Vp8RoundTrip()
    {
        vpx_codec_ctx encoder, decoder;
        vpx_codec_enc_cfg cfg;
        void* iter = null;
        vpx_codec_cx_pkt* pkt;
        vpx_image* decoded = null;
        vpx_codec_iface* cx = Module1.vpx_codec_vp8_cx();
        Module1.vpx_codec_enc_config_default(cx, &cfg, 0);
        // g_w at 12, g_h at 16.
        *(uint*)((nint)(&cfg) + 12) = 320;
        *(uint*)((nint)(&cfg) + 16) = 240;
        Module1.vpx_codec_enc_init_ver(&encoder, cx, &cfg, 0, 25);
        Module1.vpx_codec_dec_init_ver(&decoder, Module1.vpx_codec_vp8_dx(), null, 0, 12);
        vpx_image* img = Module1.vpx_img_alloc(null, vpx_img_fmt.VPX_IMG_FMT_I420, 320, 240, 1);
        // The three planes lie one after the other from planes[0] at 48.
        for (int i = 0; i < 320 * 240 * 3 / 2; i++)
        {
            (*(byte**)((nint)img + 48))[i] = (byte)i;
        }
        vpx_codec_err_t error = Module1.vpx_codec_encode(&encoder, img, 0, 1, 0, 1000000);
        while (error == vpx_codec_err_t.VPX_CODEC_OK && (pkt = Module1.vpx_codec_get_cx_data(&encoder, &iter)) != null)
        {
            // The frame buffer at 8, its size at 16.
            Console.WriteLine("VP8 packet: " + *(long*)((nint)pkt + 16) + " bytes");
            error = Module1.vpx_codec_decode(&decoder, *(byte**)((nint)pkt + 8), *(uint*)((nint)pkt + 16), null, 0);
        }
        iter = null;
        if (error == vpx_codec_err_t.VPX_CODEC_OK)
        {
            decoded = Module1.vpx_codec_get_frame(&decoder, &iter);
        }
        if (decoded == null)
        {
            Console.Error.WriteLine("VP8 failed: " + new string(Module1.vpx_codec_err_to_string(error)));
            return 1;
        }
        Console.WriteLine("Decoded frame: " + *(int*)((nint)decoded + 24) + "x" + *(int*)((nint)decoded + 28));
        Module1.vpx_img_free(img);
        Module1.vpx_codec_destroy(&encoder);
        Module1.vpx_codec_destroy(&decoder);
        return 0;
    }
}
