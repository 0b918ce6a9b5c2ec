/*
 * Checks the native allocation helpers and the range copies: hierarchical blocks freed together
 * with their children, resizing that keeps contents, copies whose source and destination overlap,
 * and converting a native GUID layout to System.Guid.
 */
using System;
using Xunit;

public unsafe class MemoryTests
{
    [Fact]
    public void HallocFreesABlockWithEverythingUnderIt()
    {
        void* pool = Module1.h_malloc(16);
        // AllocateInPool takes the size first and the parent block second, and the loop below
        // checks that the new block comes back zeroed.
        byte* child = (byte*)Module1.AllocateInPool(32, pool);
        byte* sibling = (byte*)Module1.AllocateInPool(8, pool);
        byte* grandchild = (byte*)Module1.AllocateInPool(8, child);
        for (int i = 0; i < 32; i++)
        {
            Assert.Equal(0, child[i]);
        }
        // The child goes with its grandchild and leaves the pool's list; the pool then frees the
        // sibling. A block freed twice would abort the process.
        Module1.h_free(child);
        sibling[0] = 1;
        Module1.h_free(pool);
        // Reallocate resizes, keeping the contents, and frees at size 0.
        byte* block = (byte*)Module1.Reallocate(null, 4);
        block[3] = 42;
        block = (byte*)Module1.Reallocate(block, 4096);
        Assert.Equal(42, block[3]);
        Assert.True(Module1.Reallocate(block, 0) == null);
    }

    static T[] Read<T>(T* ptr, int count) where T : unmanaged
    {
        T[] items = new T[count];
        for (int i = 0; i < count; i++)
        {
            items[i] = ptr[i];
        }
        return items;
    }

    [Fact]
    public void RangeCopiesAllowOverlap()
    {
        byte* bytes = stackalloc byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        // Copies bytes 0..3 onto 2..5 and returns the end of the destination. The expected
        // 1,2,1,2,3,4 shows the overlap is handled as if through a temporary; a forward
        // byte-by-byte copy would give 1,2,1,2,1,2.
        Assert.True(Module1.CopyBytes(bytes, bytes + 4, bytes + 2) == bytes + 6);
        Assert.Equal(new byte[] { 1, 2, 1, 2, 3, 4, 7, 8 }, Read(bytes, 8));
        Assert.True(Module1.CopySignedBytes((sbyte*)bytes + 4, (sbyte*)bytes + 8, bytes + 3) == bytes + 7);
        Assert.Equal(new byte[] { 1, 2, 1, 3, 4, 7, 8, 8 }, Read(bytes, 8));
        long* cues = stackalloc long[] { 10, 100, 20, 200, 30, 300 };
        // Each cue_entry is 16 bytes, so the six longs form three entries, and copying entries
        // 0..1 onto 1..2 returns entries + 3.
        VP8.cue_entry* entries = (VP8.cue_entry*)cues;
        Assert.True(Module1.CopyCueEntries(entries, entries + 2, entries + 1) == entries + 3);
        Assert.Equal(new long[] { 10, 100, 10, 100, 20, 200 }, Read(cues, 6));
    }

    [Fact]
    public void ToGuidReadsTheNativeLayout()
    {
        Guid guid = new Guid("00112233-4455-6677-8899-aabbccddeeff");
        fixed (byte* bytes = guid.ToByteArray())
        {
            Assert.Equal(guid, Module1.ToGuid((_GUID*)bytes));
        }
    }
}
