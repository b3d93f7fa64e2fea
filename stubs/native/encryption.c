/*
 * Stand-in for the device maker's native file encryption library (encryption.dll).
 * encode and decode are one keyed, reversible transform: each byte is XORed with a keystream
 * that a linear congruential generator draws from key, so decode(encode(x)) == x for the same
 * key and another key gives other bytes. before and after may be the same buffer.
 */
#include <stdint.h>

static void transform(const uint8_t *before, uint8_t *after, int len, int key)
{
    uint32_t state = (uint32_t)key ^ 0x2545F491u;
    for (int i = 0; i < len; i++) {
        state = state * 1103515245u + 12345u;
        after[i] = before[i] ^ (uint8_t)(state >> 16);
    }
}

void encode(const uint8_t *before, uint8_t *after, int len, int key)
{
    transform(before, after, len, key);
}

void decode(const uint8_t *before, uint8_t *after, int len, int key)
{
    transform(before, after, len, key);
}
