/* Stand-in for the two KERNEL32 (Windows) calls that the module makes at start and unload:
   EncodePointer and DecodePointer. Like Windows, it hides a pointer by mixing it with a
   per-process secret; decoding the encoded value gives the pointer back. */
#include <stdint.h>
#include <unistd.h>

static uintptr_t secret(void)
{
    static uintptr_t value;
    if (value == 0)
        value = ((uintptr_t)getpid() * 0x9E3779B97F4A7C15u) | 1;
    return value;
}

void *EncodePointer(void *ptr)
{
    uintptr_t v = (uintptr_t)ptr ^ secret();
    return (void *)((v << 17) | (v >> (sizeof(v) * 8 - 17)));
}

void *DecodePointer(void *ptr)
{
    uintptr_t v = (uintptr_t)ptr;
    return (void *)(((v >> 17) | (v << (sizeof(v) * 8 - 17))) ^ secret());
}
