/*
 * Stand-in for the native hash64.dll that Utils.Hash64 calls through DllImport. It is not the
 * engine's library: it computes Bob Jenkins' public-domain 64-bit hash (the "lookup8" design) of
 * the given bytes, which is how the ids in unit files are made. The build compiles it with gcc to
 * hash64.dll, the name .NET looks for on Linux.
 */
#include <stdint.h>

/* The four mixing rounds, each with its three shifts. */
static const int shifts[4][3] = { { 43, 9, 8 }, { 38, 23, 5 }, { 35, 49, 11 }, { 12, 18, 22 } };

static void mix(uint64_t *a, uint64_t *b, uint64_t *c)
{
    for (int i = 0; i < 4; ++i)
    {
        *a -= *b; *a -= *c; *a ^= (*c >> shifts[i][0]);
        *b -= *c; *b -= *a; *b ^= (*a << shifts[i][1]);
        *c -= *a; *c -= *b; *c ^= (*b >> shifts[i][2]);
    }
}

/* Reads count bytes from k as a little-endian value, shifted left by shift bits. */
static uint64_t read_le(const unsigned char *k, uint64_t count, int shift)
{
    uint64_t value = 0;
    for (uint64_t i = 0; i < count; ++i)
    {
        value |= (uint64_t)k[i] << (8 * i + shift);
    }
    return value;
}

uint64_t Hash(const unsigned char *k, uint64_t length, uint64_t level)
{
    uint64_t a = level;
    uint64_t b = level;
    uint64_t c = 0x9e3779b97f4a7c13ULL;
    uint64_t len = length;

    while (len >= 24)
    {
        a += read_le(k, 8, 0);
        b += read_le(k + 8, 8, 0);
        c += read_le(k + 16, 8, 0);
        mix(&a, &b, &c);
        k += 24;
        len -= 24;
    }

    /* The low byte of c holds the length, so the last bytes start at c's second byte. */
    c += length;
    a += read_le(k, len < 8 ? len : 8, 0);
    if (len > 8)
    {
        b += read_le(k + 8, len < 16 ? len - 8 : 8, 0);
    }
    if (len > 16)
    {
        c += read_le(k + 16, len - 16, 8);
    }
    mix(&a, &b, &c);
    return c;
}
