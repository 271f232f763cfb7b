/*
 * Declares the native DecodeRVL entry point once per platform, each bound to a different native
 * library name, and wraps them in RVL with one static forwarder per platform so callers pick the
 * binding that matches the build target; every wrapper passes its arrays and pixel count straight
 * through unchanged.
 */
using System.Runtime.InteropServices;

namespace DorvaRa.API.Internal
{
    class OSXCompression
    {
        public const string IMPORT_TARGET = "UnityDepthCompression_bundle";
        [DllImport(IMPORT_TARGET)]
        public static extern void DecodeRVL(byte[] input, short[] output, int numPixels);
    }
    class IOSCompression
    {
        /// <summary>
        /// "__Internal" makes the call resolve against code linked statically into the app binary
        /// rather than a separately loaded library.
        /// </summary>
        public const string IMPORT_TARGET = "__Internal";
        [DllImport(IMPORT_TARGET)]
        public static extern void DecodeRVL(byte[] input, short[] output, int numPixels);
    }
    class AndroidCompression
    {
        public const string IMPORT_TARGET = "UnityDepthCompression";
        [DllImport(IMPORT_TARGET)]
        public static extern void DecodeRVL(byte[] input, short[] output, int numPixels);
    }
    class WinCompression
    {
        /// <summary>
        /// Shares the Android library name, so both bindings load a native library with that base
        /// name.
        /// </summary>
        public const string IMPORT_TARGET = "UnityDepthCompression";
        [DllImport(IMPORT_TARGET)]
        public static extern void DecodeRVL(byte[] input, short[] output, int numPixels);
    }

    class RVL {
        public static void DecodeRVL_OSX(ref byte[] input, ref short[] output, int numPixels)
        {
            OSXCompression.DecodeRVL(input, output, numPixels);
        }
        public static void DecodeRVL_IOS(ref byte[] input, ref short[] output, int numPixels)
        {
            IOSCompression.DecodeRVL(input, output, numPixels);
        }
        public static void DecodeRVL_Android(ref byte[] input, ref short[] output, int numPixels)
        {
            AndroidCompression.DecodeRVL(input, output, numPixels);
        }
        public static void DecodeRVL_Win(ref byte[] input, ref short[] output, int numPixels)
        {
            WinCompression.DecodeRVL(input, output, numPixels);
        }
    }
}
