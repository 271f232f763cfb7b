/*
 * Stand-in for the native UnityDepthCompression plug-in, which is not in this repo: exports
 * DecodeRVL for the SDK's DllImport. RVL: per run, a count of zeros and a count of values, then
 * each value as the zigzag delta from the previous one; every number is a chain of 4-bit codes
 * (3 data bits, low bits first, and a high "more" bit), packed eight to a little-endian 32-bit
 * word from its highest bits down.
 */
#include <stdint.h>
#include <string.h>

typedef struct
{
    const unsigned char *next;
    uint32_t word;
    int codesLeft;
} Reader;

static int ReadValue(Reader *reader)
{
    int value = 0;
    int shift = 0;
    uint32_t code;
    do
    {
        if (reader->codesLeft == 0)
        {
            memcpy(&reader->word, reader->next, sizeof reader->word);
            reader->next += sizeof reader->word;
            reader->codesLeft = 8;
        }
        code = reader->word >> 28;
        reader->word <<= 4;
        reader->codesLeft--;
        value |= (int)(code & 0x7) << shift;
        shift += 3;
    } while (code & 0x8);
    return value;
}

void DecodeRVL(const unsigned char *input, short *output, int numPixels)
{
    Reader reader = { input, 0, 0 };
    short previous = 0;
    int remaining = numPixels;
    while (remaining > 0)
    {
        int zeros = ReadValue(&reader);
        remaining -= zeros;
        while (zeros-- > 0)
        {
            *output++ = 0;
        }
        int values = ReadValue(&reader);
        remaining -= values;
        while (values-- > 0)
        {
            int zigzag = ReadValue(&reader);
            int delta = (zigzag >> 1) ^ -(zigzag & 1);
            previous = (short)(previous + delta);
            *output++ = previous;
        }
    }
}
