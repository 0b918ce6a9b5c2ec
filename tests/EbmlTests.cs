using System.IO;
using System.Text;
using Xunit;

public unsafe class EbmlTests
{
    // An EBML header (id 1A45DFA3, size 7) holding a DocType (id 4282, size 4) of "webm".
    static readonly byte[] Header = { 0x1A, 0x45, 0xDF, 0xA3, 0x87, 0x42, 0x82, 0x84, (byte)'w', (byte)'e', (byte)'b', (byte)'m' };

    // A context as the reader keeps it: io at 0, pool at 8, the io's FILE* at 16.
    static nestegg* Open(byte[] bytes, out _iobuf* file)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        fixed (byte* name = Encoding.ASCII.GetBytes(path + "\0"), mode = Encoding.ASCII.GetBytes("rb\0"))
        {
            file = Module1.fopen((sbyte*)name, (sbyte*)mode);
        }
        File.Delete(path);
        nestegg_io* io = (nestegg_io*)Module1.calloc(1, 24);
        *(_iobuf**)((nint)io + 16) = file;
        nestegg* ctx = (nestegg*)Module1.calloc(1, 232);
        *(nestegg_io**)ctx = io;
        *(void**)((nint)ctx + 8) = Module1.h_malloc(0);
        return ctx;
    }

    static void Close(nestegg* ctx, _iobuf* file)
    {
        Module1.fclose(file);
        Module1.nestegg_destroy(ctx);
    }

    [Fact]
    public void PeekReadStringAndSavedState()
    {
        nestegg* ctx = Open(Header, out _iobuf* file);
        ulong id, size;
        sbyte* docType = null;
        saved_state state;
        // The id keeps its marker bit, the size loses it.
        Assert.Equal(1, Module1.PeekElement(ctx, &id, &size));
        Assert.Equal(0x1A45DFA3UL, id);
        Assert.Equal(7UL, size);
        // A second peek is answered from the cache.
        Assert.Equal(1, Module1.PeekElement(ctx, null, &size));
        Assert.Equal(5, Module1.ftell(file));
        // The header is entered: the cache is cleared, and an ancestor above 4 GiB is saved.
        *(long*)((nint)ctx + 16) = 0;
        *(long*)((nint)ctx + 24) = 0;
        list_node* ancestor = (list_node*)Module1.calloc(1, 8);
        *(list_node**)((nint)ctx + 32) = ancestor;
        Assert.Equal(0, Module1.SaveState(ctx, &state));
        Assert.Equal(1, Module1.PeekElement(ctx, &id, &size));
        Assert.Equal(0x4282UL, id);
        Assert.Equal(1, Module1.ReadString(ctx, &docType, size));
        Assert.Equal("webm", new string(docType));
        *(list_node**)((nint)ctx + 32) = null;
        Assert.Equal(0, Module1.RestoreState(ctx, &state));
        Assert.Equal(5, Module1.ftell(file));
        Assert.Equal(0L, *(long*)((nint)ctx + 16));
        Assert.True(ancestor == *(list_node**)((nint)ctx + 32));
        Close(ctx, file);
    }

    [Fact]
    public void StreamErrorsAndRefusedStrings()
    {
        nestegg* ctx = Open(new byte[] { 0x00, 0x41 }, out _iobuf* file);
        nestegg_io* io = *(nestegg_io**)ctx;
        ulong id;
        sbyte* text = null;
        byte b;
        // A zero first byte gives no length.
        Assert.Equal(-1, Module1.PeekElement(ctx, &id, null));
        // Empty and over-long strings are refused before anything is read.
        Assert.Equal(-1, Module1.ReadString(ctx, &text, 0));
        Assert.Equal(-1, Module1.ReadString(ctx, &text, 1048577));
        Assert.Equal(1, Module1.ReadString(ctx, &text, 1));
        Assert.Equal("A", new string(text));
        // At the end a read gives 0, a string is left unset, and both statuses are kept.
        Assert.Equal(0, Module1.StdioRead(io, &b, 1));
        Assert.Equal(0, *(int*)io);
        Assert.Equal(0, Module1.ReadString(ctx, &text, 1));
        Assert.Equal("A", new string(text));
        Assert.Equal(-1, Module1.StdioSeek(io, 0, 7));
        Assert.Equal(-1, *(int*)((nint)io + 4));
        Assert.Equal(0, Module1.StdioSeek(io, -1, 2));
        Assert.Equal(0, *(int*)((nint)io + 4));
        Assert.Equal(1, Module1.StdioRead(io, &b, 1));
        Assert.Equal(0x41, b);
        Close(ctx, file);
    }

    [Fact]
    public void LacingSizesDeriveTheLastAndRefuseAnOverrun()
    {
        nestegg* ctx = Open(new byte[] { 0xFF, 0x10, 0x20 }, out _iobuf* file);
        nestegg_io* io = *(nestegg_io**)ctx;
        ulong* sizes = stackalloc ulong[3];
        uint read = 2;
        Assert.Equal(1, Module1.ReadLacingSizes(io, 400, &read, 3, sizes));
        Assert.Equal(5u, read);
        Assert.Equal(255UL + 16, sizes[0]);
        Assert.Equal(32UL, sizes[1]);
        Assert.Equal(400UL - 5 - 303, sizes[2]);
        Module1.StdioSeek(io, 0, 0);
        read = 0;
        Assert.Equal(-1, Module1.ReadLacingSizes(io, 300, &read, 3, sizes));
        // A lace cut short by the end of the stream gives the read's 0.
        Assert.Equal(0, Module1.ReadLacingSizes(io, 300, &read, 2, sizes));
        Close(ctx, file);
    }

    static frame* NewFrame(byte value, uint length, frame* next)
    {
        frame* f = (frame*)Module1.malloc(24);
        byte* data = (byte*)Module1.malloc(length);
        data[0] = value;
        *(byte**)f = data;
        *(long*)((nint)f + 8) = length;
        *(frame**)((nint)f + 16) = next;
        return f;
    }

    [Fact]
    public void PacketsAndContexts()
    {
        nestegg_packet* pkt = (nestegg_packet*)Module1.calloc(1, 24);
        uint track, count, length;
        ulong tstamp;
        byte* data;
        *(long*)pkt = 2;
        *(long*)((nint)pkt + 8) = 40000000;
        *(frame**)((nint)pkt + 16) = NewFrame(7, 10, NewFrame(9, 30, null));
        Assert.Equal(0, Module1.nestegg_packet_track(pkt, &track));
        Assert.Equal(2u, track);
        Assert.Equal(0, Module1.nestegg_packet_tstamp(pkt, &tstamp));
        Assert.Equal(40000000UL, tstamp);
        Assert.Equal(0, Module1.nestegg_packet_count(pkt, &count));
        Assert.Equal(2u, count);
        Assert.Equal(0, Module1.nestegg_packet_data(pkt, 1, &data, &length));
        Assert.Equal(9, data[0]);
        Assert.Equal(30u, length);
        Assert.Equal(-1, Module1.nestegg_packet_data(pkt, 2, &data, &length));
        Assert.True(data == null);
        Assert.Equal(0u, length);
        Module1.nestegg_free_packet(pkt);
        // A context: its track count, then destroy frees the ancestors, the pool with its
        // strings, the io and the context itself.
        nestegg* ctx = Open(Header, out _iobuf* file);
        sbyte* text;
        *(int*)((nint)ctx + 224) = 3;
        Assert.Equal(0, Module1.nestegg_track_count(ctx, &track));
        Assert.Equal(3u, track);
        list_node* first = (list_node*)Module1.calloc(1, 8);
        list_node* second = (list_node*)Module1.calloc(1, 8);
        *(list_node**)second = first;
        *(list_node**)((nint)ctx + 32) = second;
        Assert.Equal(1, Module1.ReadString(ctx, &text, 4));
        Assert.Equal(1, Module1.ReadString(ctx, &text, 4));
        Close(ctx, file);
    }
}
