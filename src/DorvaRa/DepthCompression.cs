using System;
using System.Buffers.Binary;
using DorvaRa.API.Internal;
using UnityEngine;

namespace DorvaRa
{
    /// <summary>
    /// RVL depth compression: runs of zeros, then runs of values stored as zigzag deltas from the
    /// previous value, all in variable-length 4-bit codes (3 data bits and a "more" bit) packed
    /// into 32-bit words, first code in the highest bits. Decoding goes through the native plug-in.
    /// </summary>
    public class DepthCompression : MonoBehaviour, IDepthCompression
    {
        uint word;
        int codesInWord;
        int outputPosition;

        public int EncodeRVL(ref short[] input, ref byte[] output, int numPixels)
        {
            word = 0;
            codesInWord = 0;
            outputPosition = 0;
            int previous = 0;
            int i = 0;
            while (i < numPixels)
            {
                int zeros = 0;
                while (i + zeros < numPixels && input[i + zeros] == 0)
                {
                    zeros++;
                }
                EncodeValue(output, zeros);
                i += zeros;

                int values = 0;
                while (i + values < numPixels && input[i + values] != 0)
                {
                    values++;
                }
                EncodeValue(output, values);
                for (int end = i + values; i < end; i++)
                {
                    int delta = input[i] - previous;
                    EncodeValue(output, (delta << 1) ^ (delta >> 31));
                    previous = input[i];
                }
            }
            if (codesInWord > 0)
            {
                WriteWord(output, word << (4 * (8 - codesInWord)));
            }
            return outputPosition;
        }

        public void DecodeRVL(ref byte[] input, ref short[] output, int numPixels)
        {
#if UNITY_IOS && !UNITY_EDITOR
            RVL.DecodeRVL_IOS(ref input, ref output, numPixels);
#elif UNITY_STANDALONE_OSX || UNITY_EDITOR_OSX
            RVL.DecodeRVL_OSX(ref input, ref output, numPixels);
#elif UNITY_ANDROID && !UNITY_EDITOR
            RVL.DecodeRVL_Android(ref input, ref output, numPixels);
#else
            RVL.DecodeRVL_Win(ref input, ref output, numPixels);
#endif
        }

        void EncodeValue(byte[] output, int value)
        {
            uint rest = (uint)value;
            do
            {
                uint code = rest & 0x7;
                rest >>= 3;
                if (rest != 0)
                {
                    code |= 0x8;
                }
                word = (word << 4) | code;
                if (++codesInWord == 8)
                {
                    WriteWord(output, word);
                    word = 0;
                    codesInWord = 0;
                }
            }
            while (rest != 0);
        }

        void WriteWord(byte[] output, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(outputPosition), value);
            outputPosition += 4;
        }
    }
}
