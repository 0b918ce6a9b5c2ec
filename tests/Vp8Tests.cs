/*
 * Encodes one generated 160x96 I420 frame with the VP8 encoder, decodes the resulting packet, and
 * checks the decoded size and one luma sample. A second test feeds the decoder bytes that are not
 * a VP8 frame and checks that the reported error text matches the codec's string for the returned
 * code. Struct fields are reached by their byte offsets in the libvpx structs.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class Vp8Tests
{
    const int Width = 160;
    const int Height = 96;

    static string Text(sbyte* text) => Marshal.PtrToStringAnsi((IntPtr)text);

    [Fact]
    public void EncodeAndDecodeAFrame()
    {
        vpx_codec_ctx encoder, decoder;
        vpx_codec_enc_cfg cfg;
        vpx_codec_iface* cx = Module1.vpx_codec_vp8_cx();
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_enc_config_default(cx, &cfg, 0));
        *(uint*)((nint)(&cfg) + 12) = Width;
        *(uint*)((nint)(&cfg) + 16) = Height;
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_enc_init_ver(&encoder, cx, &cfg, 0, 25));
        vpx_image* img = Module1.vpx_img_alloc(null, vpx_img_fmt.VPX_IMG_FMT_I420, Width, Height, 1);
        // A gradient in luma; the chroma planes grey.
        for (int plane = 0; plane < 3; plane++)
        {
            // planes[] starts at 48 and stride[] at 80, with one 8-byte pointer and one 4-byte int
            // per plane. Rows are addressed through the stride, which can be wider than the
            // visible width.
            byte* pixels = *(byte**)((nint)img + 48 + plane * 8);
            int stride = *(int*)((nint)img + 80 + plane * 4);
            // I420 chroma planes are half size in each direction, so planes 1 and 2 cover 80x48.
            int shift = plane == 0 ? 0 : 1;
            for (int row = 0; row < Height >> shift; row++)
            {
                for (int column = 0; column < Width >> shift; column++)
                {
                    // Luma is column + row, at most 159 + 95 = 254, so it fits in a byte.
                    pixels[row * stride + column] = (byte)(plane == 0 ? column + row : 128);
                }
            }
        }
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_encode(&encoder, img, 0, 1, 0, 1000000));
        void* iter = null;
        vpx_codec_cx_pkt* pkt;
        byte[] packet = null;
        // Drains the encoder's output for this frame. Each compressed-frame packet is copied into
        // a managed array from its buffer at 8, using the size at 16.
        while ((pkt = Module1.vpx_codec_get_cx_data(&encoder, &iter)) != null)
        {
            // Kind 0 is a compressed frame.
            if (*(int*)pkt == 0)
            {
                packet = new byte[*(long*)((nint)pkt + 16)];
                Marshal.Copy(*(IntPtr*)((nint)pkt + 8), packet, 0, packet.Length);
            }
        }
        Assert.NotNull(packet);
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_dec_init_ver(&decoder, Module1.vpx_codec_vp8_dx(), null, 0, 12));
        fixed (byte* data = packet)
        {
            Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_decode(&decoder, data, (uint)packet.Length, null, 0));
        }
        // Resetting the iterator makes get_frame start from the first decoded frame.
        iter = null;
        vpx_image* decoded = Module1.vpx_codec_get_frame(&decoder, &iter);
        Assert.True(decoded != null);
        Assert.Equal(Width, *(int*)((nint)decoded + 24));
        Assert.Equal(Height, *(int*)((nint)decoded + 28));
        byte* luma = *(byte**)((nint)decoded + 48);
        int lumaStride = *(int*)((nint)decoded + 80);
        // The source value at row 50, column 40 was 40 + 50 = 90, and the range allows for lossy
        // coding.
        Assert.InRange(luma[50 * lumaStride + 40], 80, 100);
        Module1.vpx_img_free(img);
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_destroy(&encoder));
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_destroy(&decoder));
    }

    [Fact]
    public void DecodingNoFrameGivesAnError()
    {
        vpx_codec_ctx decoder;
        byte* garbage = stackalloc byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09 };
        Assert.Equal(vpx_codec_err_t.VPX_CODEC_OK, Module1.vpx_codec_dec_init_ver(&decoder, Module1.vpx_codec_vp8_dx(), null, 0, 12));
        vpx_codec_err_t error = Module1.vpx_codec_decode(&decoder, garbage, 10, null, 0);
        Assert.NotEqual(vpx_codec_err_t.VPX_CODEC_OK, error);
        // After the failed decode, the decoder's error text equals the generic string for the
        // returned code.
        Assert.Equal(Text(Module1.vpx_codec_err_to_string(error)), Text(Module1.vpx_codec_error(&decoder)));
        Assert.NotEmpty(Text(Module1.vpx_codec_error(&decoder)));
        Assert.StartsWith("v1.", Text(Module1.vpx_codec_version_str()));
        Module1.vpx_codec_destroy(&decoder);
    }
}
